namespace TelreLin.Engine.Scripting;

/// <summary>
/// How a scripted health bar (<see cref="ScriptHealthBar"/>) is drawn.
/// </summary>
public enum GenericHealthBarGraphics
{
    /// <summary>The plain bar.</summary>
    Default,

    /// <summary>The bar with a wave running through it, which the HUD animates.</summary>
    Sine,
}
