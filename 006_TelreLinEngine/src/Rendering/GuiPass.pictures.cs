using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Hud;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's floating numbers and wheel sizes.
/// </summary>
public sealed partial class GuiPass
{
	public const string DigitsAtlas = "UI/HUD/Digits";

	/// <summary>One digit's cell width; the cells run 0 to 9, then +.</summary>
	public const float DigitWidth = 22;

	/// <summary>One digit's cell height.</summary>
	public const float DigitHeight = 32;

	/// <summary>A wheel icon's size.</summary>
	public const float WheelIcon = 50;

	/// <summary>A glyph's cell in the digits atlas, or null for one it lacks.</summary>
	public static int? DigitCell(char glyph)
	{
		// Any other character has no cell. Number skips it but still counts its width.
		if (glyph is >= '0' and <= '9')
		{
			return glyph - '0';
		}

		return glyph == '+' ? 10 : null;
	}

	/// <summary>Lays out one floating number, centred on its projected position.</summary>
	public static void Number(FloatingNumber number, Vector2 at, int atlasWidth, int atlasHeight,
		List<GuiSprite> into)
	{
		ArgumentNullException.ThrowIfNull(into);

		var cellWidth = DigitWidth * number.Scale;
		var cellHeight = DigitHeight * number.Scale;
		// Centred on at.X using the full text length. For example, "12" at scale 1 is 44 wide and
		// starts 22 to the left.
		var start = at.X - cellWidth * number.Text.Length / 2;
		var colour = new Vector4(number.Colour.X, number.Colour.Y, number.Colour.Z, number.Alpha);
		for (var i = 0; i < number.Text.Length; i++)
		{
			if (DigitCell(number.Text[i]) is not { } cell)
			{
				continue;
			}

			var corner = new Vector2(start + i * cellWidth, at.Y - cellHeight / 2);
			// Cells run along the atlas's top row: cell c spans c × 22 to (c + 1) × 22.
			into.Add(new GuiSprite(corner, corner + new Vector2(cellWidth, cellHeight),
				new Vector2(cell * DigitWidth / atlasWidth, 0),
				new Vector2((cell + 1) * DigitWidth / atlasWidth, DigitHeight / atlasHeight), colour));
		}
	}

	private void DrawNumbers(GraphicsDevice device, IReadOnlyList<FloatingNumber> numbers,
		Matrix viewProjection, int width, int height)
	{
		if (numbers.Count == 0)
		{
			return;
		}

		sprites.Clear();
		foreach (var number in numbers)
		{
			var at = new Vector3(number.At.X, number.At.Y, number.At.Z);
			// Numbers behind the camera are skipped.
			if (InFront(at, viewProjection))
			{
				Number(number, Project(at, viewProjection, width, height), digits.Width, digits.Height, sprites);
			}
		}

		Text.DrawSprites(device, digits, sprites, width, height);
	}
}
