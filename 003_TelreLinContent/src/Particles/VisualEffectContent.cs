namespace TelreLin.Content.Particles;

/// <summary>
/// One <c>.effect</c> file's parsed content: the playback envelope, the group's
/// particle emitters, and its dynamic light.
/// </summary>
/// <param name="Emitters">Particle emitters in file order.</param>
/// <param name="Light">The effect's dynamic light.</param>
public sealed record VisualEffectContent(
  VisualEffectType Type,
  float Duration,
  IReadOnlyList<EmitterContent> Emitters,
  EffectLightContent Light)
{
  /// <summary>
  /// The primary-constructor value goes through ReadOnly.List here, and the init accessor does the
  /// same. Setting Emitters in a `with` expression therefore gets the same treatment as
  /// construction.
  /// </summary>
  private readonly IReadOnlyList<EmitterContent> emitters = ReadOnly.List<EmitterContent>(Emitters);

  public IReadOnlyList<EmitterContent> Emitters
  {
    get => emitters;
    init => emitters = ReadOnly.List<EmitterContent>(value);
  }
}
