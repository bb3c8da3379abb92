namespace TelreLin.Engine.Scripting;

/// <summary>
/// How the screen goes over when a script changes the scene (<c>transition="fade"</c>): the same
/// kind plays out of the old scene and into the new one.
/// </summary>
public enum ScriptTransition
{
    /// <summary>The scene changes at once, with nothing shown in between.</summary>
    None,

    /// <summary>The screen fades to black and back.</summary>
    Fade,

    /// <summary>The old scene fades straight over to the new one.</summary>
    CrossFade,

    /// <summary>The screen blurs out and back in.</summary>
    Blur,
}
