using Microsoft.Xna.Framework;
using TelreLin.Engine.Text;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's dialog boards: where each frame is centred and sized.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>
	///   A speech box's size: its text's, at least its minimum, widened for its name
	///   with a 20 point margin and deepened by the name's height; a cutscene caption
	///   takes the fixed width.
	/// </summary>
	public static Point Size(SpeechBoxPicture box, BitmapFont text, BitmapFont name)
	{
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(name);

		// The name needs its own width or the minimum plus 20, whichever is larger, and adds its
		// height. For example, MinSize (100, 40) with a 150x20 name gives (150, 60).
		var floor = box.MinSize;
		if (box.Name is { } names)
		{
			var (nameWidth, nameHeight) = name.Measure(names);
			floor = new Point(Math.Max(floor.X + 20, nameWidth), floor.Y + nameHeight);
		}

		// Empty text measures 0 by 0, so only the floor counts.
		var (measured, lines) = box.Text.Length > 0 ? text.Measure(box.Text) : (0, 0);
		var size = new Point(Math.Max(measured, floor.X), Math.Max(lines, floor.Y));
		if (!box.Cutscene)
		{
			return size;
		}

		// Cutscene captions keep their height but take the fixed 640 width.
		return size with { X = CutsceneWidth };
	}

	/// <summary>
	///   A speech box's centre: a cutscene caption low on the screen, a box with a screen
	///   position there, else above its projected speaker; kept on screen where asked.
	/// </summary>
	public static Vector2 Place(SpeechBoxPicture box, Point size, Vector2? projected, int width, int height)
	{
		if (box.Cutscene)
		{
			// Captions sit at 80% of the height, kept 10% of the height from the top and bottom.
			var cutscene = new Vector2(0.5f * width, 0.8f * height);
			return Clamp(cutscene, size, 0, MathF.Floor(0.1f * height), width, height);
		}

		// OnScreen runs from -1 to 1 across the window, with (0, 0) at its centre.
		var centre = box.OnScreen is { } screen
			             ? new Vector2(MathF.Floor(width / 2f * (1 + screen.X)), MathF.Floor(height / 2f * (1 + screen.Y)))
			             : (projected ?? Vector2.Zero) - new Vector2(
				             (size.X / 2f + BarLength) / 3 * box.Scale, (size.Y / 2f + BarLength) * box.Scale);
		return !box.ForceOnScreen ? centre : Clamp(centre, size, MathF.Floor(0.05f * width), MathF.Floor(0.05f * height), width, height);
	}

	private static Vector2 Clamp(Vector2 centre, Point size, float marginX, float marginY, int width, int height)
	{
		// The half sizes include half the border. For example, size 300x100 gives halves of 166
		// and 66.
		var halfX = (size.X + Border) / 2f;
		var halfY = (size.Y + Border) / 2f;

		// A box larger than the screen keeps to its top left margin.
		var minX = halfX + marginX;
		var minY = halfY + marginY;
		return new Vector2(
			Math.Clamp(centre.X, minX, MathF.Max(minX, width - halfX - marginX)),
			Math.Clamp(centre.Y, minY, MathF.Max(minY, height - halfY - marginY)));
	}
}
