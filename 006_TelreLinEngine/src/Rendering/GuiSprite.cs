using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One screen-space quad of the GUI: its top left and bottom right corners in pixels, the atlas
/// UVs at those two corners, and the colour it is multiplied by. <see cref="GuiText.DrawSprites"/>
/// turns each into two triangles, so a run of sprites of one atlas is one draw call.
/// </summary>
/// <param name="Min">The top left corner, in pixels.</param>
/// <param name="Max">The bottom right corner, in pixels.</param>
/// <param name="Uv0">The atlas coordinate at <paramref name="Min"/>.</param>
/// <param name="Uv1">The atlas coordinate at <paramref name="Max"/>; a smaller U than
/// <paramref name="Uv0"/>'s mirrors the picture.</param>
/// <param name="Colour">The tint, alpha included.</param>
public readonly record struct GuiSprite(Vector2 Min, Vector2 Max, Vector2 Uv0, Vector2 Uv1, Vector4 Colour);
