using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Hud;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's health bars.
/// </summary>
public sealed partial class GuiPass
{
	public const string HudAtlas = "UI/HUD/hud";

	/// <summary>The health bar's length, in its own units.</summary>
	public const float BarLength = 64;

	/// <summary>Each end cap's length.</summary>
	public const float BarCap = 4;

	/// <summary>The bar's height.</summary>
	public const float BarHeight = 8;

	/// <summary>The bar's drop below its anchor.</summary>
	public const float BarDrop = 16.5f;

	/// <summary>A queued spell icon's size.</summary>
	public const float IconSize = 25;

	/// <summary>Each bracket's distance either side of the feet.</summary>
	public const float BracketDistance = 62.5f;

	/// <summary>The brackets' drop below the projected feet.</summary>
	public const float QueueDrop = 44;

	/// <summary>The magick name's drop below the projected feet.</summary>
	public const float MagickNameDrop = 54;

	public static readonly Rectangle BarLeft = new(6, 73, 2, 6);

	public static readonly Rectangle BarMiddle = new(16, 73, 8, 6);

	public static readonly Rectangle BarRight = new(32, 73, 2, 6);

	public static readonly Rectangle BarFill = new(2, 81, 4, 6);

	/// <summary>Lays out one health bar: its frame's three parts, then the fill to its share.</summary>
	public static void Bar(HealthBarPicture bar, Vector2 projected, int atlasWidth, int atlasHeight,
		List<GuiSprite> into)
	{
		ArgumentNullException.ThrowIfNull(into);

		// Laid out in bar units, scaled by Width and Height and centred on the projected point.
		// For example, Width 1 puts the left end at projected.X - 31.5, then BarDrop plus Lower
		// down.
		var origin = projected + new Vector2(0.5f - BarLength / 2 * bar.Width, BarDrop + bar.Lower);

		Vector2 At(float x, float y) => origin + new Vector2(x * bar.Width, y * bar.Height);

		GuiSprite Quad(float from, float to, Rectangle region, Vector4 colour) =>
			new(At(from, 0), At(to, BarHeight),
				new Vector2((float)region.Left / atlasWidth, (float)region.Top / atlasHeight),
				new Vector2((float)region.Right / atlasWidth, (float)region.Bottom / atlasHeight), colour);

		// The frame is white at the bar's alpha; only the fill takes the bar's colour.
		var edge = new Vector4(1, 1, 1, bar.Colour.W);
		into.Add(Quad(-BarCap, 0, BarLeft, edge));
		into.Add(Quad(0, BarLength, BarMiddle, edge));
		into.Add(Quad(BarLength, BarLength + BarCap, BarRight, edge));
		// Share is the fill's fraction of BarLength; at 0 or below no fill is drawn.
		if (bar.Share > 0)
		{
			into.Add(Quad(0, BarLength * bar.Share, BarFill, bar.Colour));
		}
	}

	private void DrawBars(GraphicsDevice device, IReadOnlyList<HealthBarPicture> bars,
		Matrix viewProjection, int width, int height)
	{
		if (bars.Count == 0)
		{
			return;
		}

		sprites.Clear();
		foreach (var bar in bars)
		{
			// Transparent bars and bars behind the camera are skipped. All the others go out in
			// one draw.
			if (bar.Colour.W > 0 && InFront(bar.At, viewProjection))
			{
				Bar(bar, Project(bar.At, viewProjection, width, height), hud.Width, hud.Height, sprites);
			}
		}

		Text.DrawSprites(device, hud, sprites, width, height);
	}
}
