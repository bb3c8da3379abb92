/*
 * Holds one named animation: its clip, speed, blend, looping and timed actions.
 */
namespace TelreLin.Gameplay.Animation;

public sealed record CharacterAnimation(string Name, AnimationClip Clip, float Speed, float BlendTime, bool Loop, IReadOnlyList<AnimationAction> Actions);
