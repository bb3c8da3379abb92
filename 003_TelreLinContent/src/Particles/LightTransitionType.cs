namespace TelreLin.Content.Particles;

/// <summary>
/// How an effect's light, or a level light switched by a script, comes and goes. The content
/// names only <see cref="None"/> here: the light switches at once.
/// </summary>
public enum LightTransitionType
{
    /// <summary>The light switches at once.</summary>
    None,
}
