using System.Collections.Generic;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

/// <summary>
/// All animation data for a physics entity.
/// </summary>
public sealed record PhysicsEntityAnimationContent(
    float Radius,
    IReadOnlyList<ModelVariantContent> Models,
    ExternalReference Skeleton,
    IReadOnlyList<AttachedEffectContent> AttachedEffects,
    IReadOnlyList<AnimationSetContent> AnimationSets);
