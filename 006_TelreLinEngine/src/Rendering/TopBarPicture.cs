using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The bar across the top of the screen for this frame: a boss's health, or the scripts' own bar.
/// </summary>
/// <param name="Width">The bar's span, as a share of the window's width.</param>
/// <param name="Shown">How full the bar is, 0 to 1.</param>
/// <param name="Fill">The fill's colour; only its first three channels are used.</param>
/// <param name="Alpha">How far the whole bar has faded in, 0 to 1.</param>
public readonly record struct TopBarPicture(float Width, float Shown, Vector4 Fill, float Alpha);
