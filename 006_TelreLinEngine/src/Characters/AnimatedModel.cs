using TelreLin.Gameplay.Animation;

namespace TelreLin.Engine.Characters;

/// <summary>
/// A skeleton and its animation clips by name.
/// </summary>
public sealed record AnimatedModel(
    Skeleton Skeleton,
    IReadOnlyDictionary<string, AnimationClip> Clips);
