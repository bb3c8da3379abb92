using System.Numerics;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Animation;

/// <summary>Animation sound-stop cue (StopSoundEvent).</summary>
public sealed record SoundStopCue(string Cue) : AnimationCue;

/// <summary>Attached or world effect. Plays on its own; <see cref="EffectEndCue"/> stops it.</summary>
/// <param name="Attached">Whether the effect follows <paramref name="Bone"/> or stays where it was spawned.</param>
/// <param name="Source">The action that fired the effect.</param>
public sealed record EffectCue(string Effect, string Bone, bool Attached, AnimationAction Source) : AnimationCue;

/// <summary>Ends the attached/world effect of <see cref="Source"/>.</summary>
public sealed record EffectEndCue(AnimationAction Source) : AnimationCue;

/// <summary>Conjure a handful of <see cref="Element"/>.</summary>
/// <param name="Changes">The queue changes the conjure produced.</param>
/// <param name="Taken">Whether the element was taken into the queue.</param>
public sealed record ConjureCue(Elements Element, IReadOnlyList<QueueChange> Changes, bool Taken = true) : AnimationCue;

/// <summary>Footstep: surface material, the walker's mass, the feet's world position, the facing and the water depth there.</summary>
public sealed record FootstepCue(int Material, float Mass, Vector3 Feet, Vector3 Facing, float WaterDepth = 0f) : AnimationCue;

/// <summary>Camera shake at a location (EarthQuake cast).</summary>
/// <param name="Position">World position the shake radiates from.</param>
/// <param name="Magnitude">Strength of the shake.</param>
/// <param name="Duration">How long the shake lasts.</param>
public sealed record CameraShakeCue(Vector3 Position, float Magnitude, float Duration) : AnimationCue;

/// <summary>One-shot world-space effect.</summary>
public sealed record WorldEffectCue(string Effect, Vector3 Position, Vector3 Direction) : AnimationCue;
