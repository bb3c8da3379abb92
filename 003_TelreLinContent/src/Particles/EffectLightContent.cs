using Microsoft.Xna.Framework;

namespace TelreLin.Content.Particles;

/// <summary>
/// Dynamic light attached to a visual effect, read from the effect's
/// <c>&lt;Light&gt;</c> block.
/// </summary>
public sealed record EffectLightContent(
  Vector3 Offset,
  Vector3 Diffuse,
  Vector3 Ambient,
  float Specular,
  float Radius,
  LightVariationType VariationType,
  float VariationSpeed,
  float VariationAmount,
  LightTransitionType SpawnTransition,
  float SpawnTransitionTime,
  LightTransitionType DespawnTransition,
  float DespawnTransitionTime)
{
  /// <summary>
  /// A zeroed light that contributes nothing; a <c>&lt;Light&gt;</c> block's fields
  /// are applied over it.
  /// </summary>
  public static EffectLightContent Off { get; } =
    new(
        Vector3.Zero,
        Vector3.Zero,
        Vector3.Zero,
        0f,
        0f,
        LightVariationType.None,
        0f,
        0f,
        LightTransitionType.None,
        0f,
        LightTransitionType.None,
        0f);
}
