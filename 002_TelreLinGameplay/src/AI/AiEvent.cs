using System.Numerics;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Base class for AI events.
/// </summary>
public abstract record AiEvent(int Trigger, float Delay);

/// <summary>
/// AI event that causes an actor to move towards a waypoint.
/// </summary>
public sealed record MoveAiEvent(int Trigger, float Delay, Vector3 Waypoint, float Speed = 1f, bool FixedDirection = false, Vector3 Direction = default)
    : AiEvent(Trigger, Delay);

/// <summary>
/// AI event that plays an animation on an actor.
/// </summary>
public sealed record AnimationAiEvent(int Trigger, float Delay, string Animation, float BlendTime = 0f, string? IdleAnimation = null) : AiEvent(Trigger, Delay);

/// <summary>
/// AI event that causes an actor to face a position.
/// </summary>
public sealed record FaceAiEvent(int Trigger, float Delay, int TargetId = 0, Vector3 Direction = default, float Speed = 1) : AiEvent(Trigger, Delay);

/// <summary>
/// AI event that kills the actor.
/// </summary>
public sealed record KillAiEvent(int Trigger, float Delay, bool Remove = true) : AiEvent(Trigger, Delay);

/// <summary>
/// AI event that loops back through this AI's events.
/// </summary>
public sealed record LoopAiEvent(int Trigger, float Delay, bool Reverse = false) : AiEvent(Trigger, Delay);
