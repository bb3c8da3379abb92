using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One health bar for this frame, as <see cref="Hud.HealthBars"/> collects it and
/// <see cref="GuiPass"/> lays it out under its projected anchor.
/// </summary>
/// <param name="At">The world point the bar hangs under.</param>
/// <param name="Share">How full the bar is, 0 to 1.</param>
/// <param name="Width">The bar's width, as a multiple of its length in bar units.</param>
/// <param name="Height">The bar's height, as a multiple of its own.</param>
/// <param name="Colour">The fill's colour, flash included; its alpha fades the whole bar.</param>
/// <param name="Lower">How far below the first bar this one stacks, in pixels.</param>
public readonly record struct HealthBarPicture(
    Vector3 At,
    float Share,
    float Width,
    float Height,
    Vector4 Colour,
    float Lower);
