/*
 * Draws the whole HUD and dialog layer over the finished 3D frame. Draw sets straight alpha
 * blending with no depth test or culling, then calls each part in a fixed order, so later parts
 * land over earlier ones. World-anchored parts (numbers, queues, bars, wheel, the pad prompt) are
 * placed through Project and skip points that InFront finds behind the camera; speech boxes are
 * projected without that check. Static layouts such as TopBar and Key only append sprites to a
 * list they are given. The draw methods clear and refill the shared sprites list, so each one
 * finishes its DrawSprites call before the next clears it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Text;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The per frame GUI drawing: each hint, speech box, prompt and letterbox.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>How dark a tutorial dims the screen at most.</summary>
	public const float MostDark = 0.5f;

	private Texture2D hud;

	private Texture2D digits;

	private (Texture2D One, Texture2D Two) magicks;

	private Texture2D? clips;

	/// <summary>Draws the whole GUI over the frame, back to front.</summary>
	public void Draw(GraphicsDevice device, GuiPictures gui, Matrix viewProjection, int width, int height)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(gui);

		// This state covers every GUI draw that follows, including the frame shader, the prompt
		// shader and the text.
		device.BlendState = Blend;
		device.DepthStencilState = DepthStencilState.None;
		device.RasterizerState = RasterizerState.CullNone;
		// The dimming goes first, so every other part stays undimmed above it.
		DrawDark(device, gui.Tutorial, width, height);
		DrawNumbers(device, gui.Numbers, viewProjection, width, height);
		DrawQueues(device, gui.Queues, viewProjection, width, height);
		DrawBars(device, gui.Bars, viewProjection, width, height);
		DrawWheel(device, gui.Wheel, viewProjection, width, height);
		DrawTopBar(device, gui.TopBar, width, height);
		DrawKeys(device, gui.Keys, width, height);
		DrawTitle(device, gui.Title, width, height);

		// Boxes scaled to almost nothing are skipped outright.
		foreach (var speech in gui.Boxes.Where(b => b.Scale > 0.0001f))
		{
			// Cutscene captions use Maiandra16; all other boxes use the tutorial font, Maiandra14.
			var textFont = Fonts[speech.Cutscene ? "Maiandra16" : TutorialFont];
			var nameFont = Fonts["Maiandra16"];
			var size = Size(speech, textFont.Metrics, nameFont.Metrics);
			// A box with no world position gets no projection, and Place then uses its screen
			// position or the origin.
			Vector2? projected = speech.At is { } at ? Project(at, viewProjection, width, height) : null;
			var centre = Place(speech, size, projected, width, height);
			DrawFrame(device, centre, size, speech.Scale, width, height);

			// This is the scaled frame's top left, where the name starts, or the text when there
			// is no name.
			var corner = centre - new Vector2(size.X, size.Y) / 2 * speech.Scale;
			if (speech.Name is { } name)
			{
				Text.Draw(device, nameFont, name, DialogColour, corner, speech.Scale, int.MaxValue, width, height,
					TextAlignment.Left);
				// After a name, the text moves 20 points right and one name line down, both
				// scaled: centre minus (size.X/2 - 20, size.Y/2 - LineHeight) times Scale.
				corner = centre - new Vector2(size.X / 2f - 20, size.Y / 2f - nameFont.Metrics.LineHeight) * speech.Scale;
			}

			// speech.Visible caps how many characters are drawn; elsewhere int.MaxValue in this
			// position draws them all.
			Text.Draw(device, textFont, speech.Text, DialogColour, corner, speech.Scale, speech.Visible, width, height,
				TextAlignment.Left);
		}

		// Hints are drawn after the boxes so they cover them.
		if (gui.Tutorial is { } tutorial)
		{
			DrawHint(device, tutorial, width, height);
			DrawDialogHint(device, tutorial, width, height);
		}

		if (gui.Prompt is { } shown)
		{
			DrawPrompt(device, shown, viewProjection, width, height);
		}

		// The letterbox goes last, over every other part, the prompt included.
		if (gui.Letterbox is { } letterbox)
		{
			var (bars, fade, skip) = letterbox;
			DrawLetterbox(device, bars, fade, skip, width, height);
		}
	}

	/// <summary>Where a hint of this size is centred at rest, in whole pixels.</summary>
	public static Vector2 HintCentre(HintPosition position, Point size, int width, int height)
	{
		// Side anchors are inset by half the hint's size, so the hint's edge sits 5% from the
		// screen's edge; size.X / 2 is integer division. The top and centre rows centre the hint
		// on their line. Example: width 1280 and size.X 300 give left 64 + 150 = 214 and right
		// 1216 - 150 = 1066.
		var left = 0.05f * width + size.X / 2;
		var right = 0.95f * width - size.X / 2;
		var top = 0.1f * height;
		var centre = 0.5f * height;
		var bottom = 0.95f * height - size.Y / 2;
		// Any position not named here falls to the bottom right.
		var anchor = position switch
		{
			HintPosition.Top => new Vector2(0.5f * width, top),
			HintPosition.TopLeft => new Vector2(left, top),
			HintPosition.TopRight => new Vector2(right, top),
			HintPosition.Center => new Vector2(0.5f * width, centre),
			HintPosition.CenterLeft => new Vector2(left, centre),
			HintPosition.CenterRight => new Vector2(right, centre),
			HintPosition.BottomLeft => new Vector2(left, bottom),
			HintPosition.Bottom => new Vector2(0.5f * width, bottom),
			_ => new Vector2(right, bottom)
		};
		return new Vector2(MathF.Floor(anchor.X), MathF.Floor(anchor.Y));
	}

	private void DrawDark(GraphicsDevice device, TutorialPicture? tutorial, int width, int height)
	{
		// This is one black quad over the whole screen at MostDark times Dark, so a Dark of 1
		// gives alpha 0.5.
		if (tutorial is { Dark: > 0 })
		{
			Text.DrawQuads(device,
				new[] { (Vector2.Zero, new Vector2(width, height)) },
				new Vector4(0, 0, 0, MostDark * tutorial.Value.Dark), width, height);
		}
	}

	private void DrawHint(GraphicsDevice device, TutorialPicture tutorial, int width, int height)
	{
		var hint = tutorial.Hint;
		// A missing, empty or fully faded hint draws nothing.
		if (hint is not { Length: > 0 } || tutorial.HintAlpha <= 0)
		{
			return;
		}

		var font = Fonts[TutorialFont];
		// Laid caches the wrap and the measurement per text, so a hint shown over many frames is
		// wrapped only once.
		var (text, wrapWidth, height2) = Laid(font, hint);

		// A demonstration widens the frame to hold its strip of keys.
		var gap = tutorial.Clip != HintAnimations.None;
		// The extra 128 points hold the key strip to the right of the text, which keeps its
		// wrapped width.
		var size = new Point(wrapWidth + (gap ? 128 : 0), height2);
		var centre = HintCentre(tutorial.Position, size, width, height);
		// The frame is drawn at half the text's alpha.
		DrawFrame(device, centre, size, 1, width, height, new Vector4(1, 1, 1, 0.5f * tutorial.HintAlpha));

		var ink = new Vector4(1, 1, 1, tutorial.HintAlpha);
		if (gap)
		{
			// The strip is anchored BarLength (64) points in from the frame's floored right edge,
			// at its vertical centre.
			DrawClip(device, font, tutorial,
				new Vector2(MathF.Floor(centre.X + size.X / 2f) - BarLength, centre.Y), width, height);
		}

		Text.Draw(device, font, text, Vector4.One, centre - new Vector2(size.X, size.Y) / 2, 1, int.MaxValue,
			width, height, TextAlignment.Left, ink);
	}

	/// <summary>A letter's string, shared for ASCII.</summary>
	private static string LetterText(char letter) => letter < Ascii.Length ? Ascii[letter] : letter.ToString();

	/// <summary>
	///   The demonstration's strip of keys: each piece a region of the clip picture,
	///   with its letter over it.
	/// </summary>
	private void DrawClip(GraphicsDevice device, GuiFont font, TutorialPicture tutorial, Vector2 anchor,
		int width, int height)
	{
		// The demonstration picture is optional. Without it the strip is skipped, but the frame
		// keeps its widening.
		var texture = clips;
		if (texture is null)
		{
			return;
		}

		// Both lists are fields reused each frame, so they are cleared before HintClips.Pieces and
		// the loop refill them.
		clipPieces.Clear();
		HintClips.Pieces(tutorial.Clip, tutorial.ClipTime, tutorial.Pad, tutorial.Letters, clipPieces);
		var tint = new Vector4(1, 1, 1, tutorial.HintAlpha);
		var atlas = new Vector2(texture.Width, texture.Height);
		clipSprites.Clear();
		foreach (var piece in clipPieces)
		{
			var source = piece.Source;
			// Each piece keeps its source region's pixel size and is centred on the anchor plus
			// its offset; its texture coordinates are fractions of the atlas.
			var half = new Vector2(source.Width, source.Height) / 2;
			var at = anchor + piece.Offset;
			clipSprites.Add(new GuiSprite(at - half, at + half,
				new Vector2(source.Left, source.Top) / atlas, new Vector2(source.Right, source.Bottom) / atlas,
				tint));
		}

		// All the key pictures go in one draw, so the letters drawn below sit on top of them.
		Text.DrawSprites(device, texture, clipSprites, width, height);

		foreach (var piece in clipPieces)
		{
			var letter = piece.Letter;
			if (letter == '\0' || letter == ' ')
			{
				continue;
			}

			// Letters are black at the hint's alpha, centred on the piece and raised half a line
			// to centre them vertically.
			Text.Draw(device, font, LetterText(letter), new Vector4(0, 0, 0, tutorial.HintAlpha),
				anchor + piece.Offset - new Vector2(0, font.Metrics.LineHeight / 2), 1, int.MaxValue, width, height,
				TextAlignment.Center);
		}
	}

	/// <summary>
	///   An element's icon cell in the HUD atlas: five a row from 156 down; null for none
	///   or for more than one element.
	/// </summary>
	public static Rectangle? IconCell(Elements element, int rowPitch = 49)
	{
		var value = (int)element;
		// Only a single set bit among the low ten is accepted. value & (value - 1) clears the
		// lowest set bit, so it is zero only for a power of two; zero, combined elements and bits
		// 10 and up give null.
		if (value == 0 || (value & (value - 1)) != 0 || value >= 1 << 10)
		{
			return null;
		}

		// The bit's position is the cell index, laid out five to a row. Example: bit 6 gives
		// column 1 at x 50 and row 1 at y 156 + 49 = 205 with the default pitch.
		var index = System.Numerics.BitOperations.Log2((uint)value);

		// The pitch sets both the row step and the cell height. Passing HintIconSize gives 50 by
		// 50 cells; the default gives 50 by 49.
		return new Rectangle(index % 5 * HintIconSize, 156 + index / 5 * rowPitch,
			HintIconSize, rowPitch);
	}

	private void DrawDialogHint(GraphicsDevice device, TutorialPicture tutorial, int width, int height)
	{
		var dialog = tutorial.Dialog;
		if (dialog is null || tutorial.DialogAlpha <= 0)
		{
			return;
		}

		var font = Fonts[TutorialFont];
		var (text, textWidth, textHeight) = Laid(font, dialog);
		// A scale of zero or below counts as 1.
		var scale = tutorial.Scale > 0 ? tutorial.Scale : 1f;
		var element = IconCell(tutorial.Element, HintIconSize);
		var magick = MagickCell(tutorial.Magick);
		// A magick picture wins over an element icon; with neither, the picture size is zero and
		// the text starts at the corner.
		var picture = magick.HasValue ? new Point(MagickWidth, MagickHeight)
			: element.HasValue ? new Point(HintIconSize, HintIconSize) : Point.Zero;
		var size = DialogHintSize(new Point(textWidth, textHeight), picture, scale, tutorial.Size);
		// The box is centred at half the width and 40% down, floored and then moved half a pixel
		// onto a pixel centre.
		var centre = new Vector2(MathF.Floor(0.5f * width) + 0.5f, MathF.Floor(0.4f * height) + 0.5f);
		var ink = new Vector4(1, 1, 1, tutorial.DialogAlpha);
		DrawFrame(device, centre, size, 1, width, height, ink);
		var corner = centre - new Vector2(size.X, size.Y) / 2;

		Texture2D? texture = null;
		var region = Rectangle.Empty;
		if (magick is { } cell)
		{
			texture = cell.Second ? magicks.Two : magicks.One;
			region = cell.Region;
		}
		else if (element is { } icon)
		{
			texture = hud;
			region = icon;
		}

		if (texture is not null)
		{
			var atlas = new Vector2(texture.Width, texture.Height);
			Text.DrawSprites(device, texture,
				[
					new GuiSprite(corner, corner + new Vector2(picture.X, picture.Y) * scale,
						new Vector2(region.Left, region.Top) / atlas, new Vector2(region.Right, region.Bottom) / atlas,
						ink)
				], width, height);
		}

		// The text is indented past the picture plus the 6-point gap, both scaled, though the text
		// itself draws at scale 1.
		var indent = picture.X > 0 ? (picture.X + HintIconGap) * scale : 0f;
		Text.Draw(device, font, text, Vector4.One, corner + new Vector2(indent, 0), 1, int.MaxValue, width, height,
			TextAlignment.Left, ink);
	}

	/// <summary>A prompt's corner: 42 left and 20 down of its anchor.</summary>
	public static Vector2 PromptCorner(Vector2 anchor) => anchor + new Vector2(-42, 20);

	/// <summary>A prompt's width: the text's, less the button's 34 on a keyboard.</summary>
	public static float PromptWidth(int textWidth, bool pad) => pad ? textWidth : textWidth - 34;

	/// <summary>Lays out the top bar: its frame in three parts, the fill, then the ornament over it.</summary>
	public static void TopBar(TopBarPicture bar, int width, int atlasWidth, int atlasHeight, List<GuiSprite> into)
	{
		ArgumentNullException.ThrowIfNull(into);

		// bar.Width is a share of the screen width, and the bar is centred. Example: width 1280
		// and Width 0.5 give span 640 and left 320.
		var span = MathF.Floor(bar.Width * width);
		var left = width / 2f - span / 2;
		var white = new Vector4(1, 1, 1, bar.Alpha);

		Vector2 Uv(float x, float y) => new(x / atlasWidth, y / atlasHeight);

		void Part(float from, float to, float u, float v, Rectangle strip) =>
			into.Add(new GuiSprite(new Vector2(from, TopBarTop), new Vector2(to, TopBarBottom),
				Uv(u, strip.Top), Uv(v, strip.Bottom), white));

		// Each band is sliced in one row. The 96-point caps keep their width and take the strip's
		// first 96 and its last columns; the middle stretches atlas columns 96 to 160 over span
		// minus 192.
		void Band(Rectangle strip)
		{
			Part(left, left + TopBarCap, strip.Left, strip.Left + 96, strip);
			Part(left + TopBarCap, left + span - TopBarCap, strip.Left + 96, strip.Left + 160, strip);
			Part(left + span - TopBarCap, left + span, strip.Left + 160, strip.Right, strip);
		}

		// The order is frame, then fill, then ornament, so the ornament lands over the fill.
		Band(TopBarFrame);
		// Shown is clamped to 0..1 and fills the bar less a 16-point inset at each end. Example:
		// span 640 and Shown 0.5 give 0.5 × 608 = 304 points, starting at x 336; a zero fill adds
		// no sprite.
		var fill = Math.Clamp(bar.Shown, 0f, 1f) * (span - 2 * TopBarInset);
		if (fill > 0)
		{
			into.Add(new GuiSprite(new Vector2(left + TopBarInset, TopBarTop),
				new Vector2(left + TopBarInset + fill, TopBarBottom),
				Uv(TopBarFill.Left, TopBarFill.Top), Uv(TopBarFill.Right, TopBarFill.Bottom),
				new Vector4(bar.Fill.X, bar.Fill.Y, bar.Fill.Z, bar.Alpha)));
		}

		Band(TopBarOrnament);
	}

	private void DrawTopBar(GraphicsDevice device, TopBarPicture? bar, int width, int height)
	{
		if (bar is not { } picture || picture.Alpha <= 0)
		{
			return;
		}

		sprites.Clear();
		TopBar(picture, width, hud.Width, hud.Height, sprites);
		Text.DrawSprites(device, hud, sprites, width, height);
	}

	/// <summary>Lays out one element key: its shadow, its element sign, then its plate.</summary>
	public static void Key(ElementKey key, int height, int atlasWidth, int atlasHeight, List<GuiSprite> into)
	{
		ArgumentNullException.ThrowIfNull(into);

		// Rows are measured up from the window's bottom: row 0 sits 140 points up, and any other
		// row sits 80 points up.
		var corner = new Vector2(key.X, height - (key.Row == 0 ? KeyTopRow : KeyBottomRow));
		var colour = new Vector4(key.Intensity, key.Intensity, key.Intensity, 1);

		GuiSprite Quad(Vector2 from, float size, Rectangle region) =>
			new(from, from + new Vector2(size),
				new Vector2((float)region.Left / atlasWidth, (float)region.Top / atlasHeight),
				new Vector2((float)region.Right / atlasWidth, (float)region.Bottom / atlasHeight), colour);

		// The shadow goes first, five points left and five down, stretched to the sign's size of
		// 50.
		into.Add(Quad(corner + new Vector2(-5, 5), KeyIcon, Shadow));
		// A key whose element is not a single icon gets only its shadow and plate.
		if (IconCell(key.Element, HintIconSize) is { } cell)
		{
			into.Add(Quad(corner, KeyIcon, cell));
		}

		// The 25-point plate goes last, 12 up and left of the corner, so it overlaps the sign's
		// top left.
		into.Add(Quad(corner - new Vector2(12), KeyPlate, Plate));
	}

	private void DrawKeys(GraphicsDevice device, IReadOnlyList<ElementKey> keys, int width, int height)
	{
		var font = Fonts[TutorialFont];
		foreach (var key in keys)
		{
			// Each key is drawn on its own, because saturation is passed once per DrawSprites
			// call.
			sprites.Clear();
			Key(key, height, hud.Width, hud.Height, sprites);
			Text.DrawSprites(device, hud, sprites, width, height, key.Saturation);

			// The label is anchored 2 points right of the key's corner and 12 above it, centred,
			// at the plate's top edge.
			var at = new Vector2(key.X + 2, height - (key.Row == 0 ? KeyTopRow : KeyBottomRow) - 12);
			Text.Draw(device, font, key.Label, new Vector4(1, 1, 1, 1), at, 1, int.MaxValue, width, height,
				TextAlignment.Center, new Vector4(key.Intensity, key.Intensity, key.Intensity, 1));
		}
	}

	/// <summary>
	///   The title card a fifth of the way down: the title in the largest font over the subtitle, both
	///   against the side the card names; a boss's in the boss bar's red.
	/// </summary>
	private void DrawTitle(GraphicsDevice device, TitlePicture? title, int width, int height)
	{
		if (title is not { Alpha: > 0 } card)
		{
			return;
		}

		// The sides keep 5% in from the edges, as the hints do.
		var (alignment, x) = char.ToLowerInvariant(card.Alignment) switch
		{
			'l' => (TextAlignment.Left, 0.05f * width),
			'r' => (TextAlignment.Right, 0.95f * width),
			_ => (TextAlignment.Center, 0.5f * width)
		};
		var ink = card.Boss ? new Vector4(1, 0, 0, card.Alpha) : new Vector4(1, 1, 1, card.Alpha);
		var at = new Vector2(x, MathF.Floor(0.2f * height));
		// A null text is skipped, so a subtitle with no title takes the title's place.
		foreach (var (text, font) in new[] { (card.Title, Fonts["Maiandra18"]), (card.SubTitle, Fonts["Maiandra16"]) })
		{
			if (text is null)
			{
				continue;
			}

			Text.Draw(device, font, text, Vector4.One, at, 1, int.MaxValue, width, height, alignment, ink);
			// The subtitle starts under every line of the title.
			at.Y += font.Metrics.Measure(text).Height;
		}
	}

	private void DrawLetterbox(GraphicsDevice device, float bars, float prompt, string skip,
		int width, int height)
	{
		// Each band is 10% of the height and slides in with bars: at 0 both sit just off screen,
		// and at 1 they cover the top and bottom tenth. Example: height 720 and bars 0.5 give
		// quads from -36 to 36 and from 684 to 756.
		var banding = 0.1f * height;
		Text.DrawQuads(device,
			new[]
			{
				(new Vector2(0, -banding + banding * bars), new Vector2(width, banding * bars)),
				(new Vector2(0, height - banding * bars), new Vector2(width, height - banding * bars + banding))
			}, new Vector4(0, 0, 0, 1), width, height);

		if (prompt > 0)
		{
			var font = Fonts["Maiandra18"];
			var ink = new Vector4(1, 1, 1, prompt);
			Text.Draw(device, font, skip, ink,
				new Vector2(width - 20, height - 0.05f * height - font.Metrics.LineHeight / 2f),
				1, int.MaxValue, width, height, TextAlignment.Right, ink);
		}
	}

	/// <summary>A world position's place on the screen, in pixels from the top left.</summary>
	public static Vector2 Project(Vector3 at, Matrix viewProjection, int width, int height)
	{
		// The point goes to clip space, is divided by W into device coordinates, and is mapped to
		// pixels with Y flipped. Example: (0, 0) lands at the centre and (1, 1) at the top right.
		// A W of zero lands at the centre. Most callers first check InFront, since behind the
		// camera W is negative.
		var clip = Vector4.Transform(new Vector4(at, 1), viewProjection);
		var indent = clip.W != 0 ? new Vector2(clip.X, clip.Y) / clip.W : Vector2.Zero;
		return new Vector2((indent.X * 0.5f + 0.5f) * width, (-indent.Y * 0.5f + 0.5f) * height);
	}
}
