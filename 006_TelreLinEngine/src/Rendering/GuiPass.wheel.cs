/*
 * Draws the spell wheel's element icons as 50-point HUD atlas sprites. Each icon is centred on its
 * offset from the projected feet at its own alpha, and all of them go in one draw through the
 * shared sprites list.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Hud;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's per frame spell wheel drawing.
/// </summary>
public sealed partial class GuiPass
{
	private void DrawWheel(GraphicsDevice device, (Vector3 Feet, List<WheelIcon> Icons)? wheel,
		Matrix viewProjection, int width, int height)
	{
		// Nothing is drawn when there is no wheel, when its icon list is empty, or when its feet
		// are behind the camera.
		if (wheel is not ({} feet, { Count: > 0 } icons) || !InFront(feet, viewProjection))
		{
			return;
		}

		var anchor = Project(feet, viewProjection, width, height);
		sprites.Clear();
		foreach (var icon in icons)
		{
			// Icons whose element is not a single atlas cell are skipped.
			if (IconCell(icon.Element) is not { } cell)
			{
				continue;
			}

			var center = anchor + new Vector2(icon.Offset.X, icon.Offset.Y);
			var half = new Vector2(WheelIcon, WheelIcon) / 2;
			sprites.Add(new GuiSprite(center - half, center + half,
				new Vector2(cell.Left, cell.Top) / new Vector2(hud.Width, hud.Height),
				new Vector2(cell.Right, cell.Bottom) / new Vector2(hud.Width, hud.Height),
				new Vector4(1, 1, 1, icon.Alpha)));
		}

		Text.DrawSprites(device, hud, sprites, width, height);
	}
}
