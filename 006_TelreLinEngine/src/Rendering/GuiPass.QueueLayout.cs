/*
 * Lays out one character's spell queue as HUD atlas sprites around its projected feet: two
 * brackets, the queued element icons, then, while a magick shows, faded icons for the recipe's
 * remaining elements. It only appends to the list it is given, and it adds nothing when there is
 * nothing to show; DrawQueues reads that empty list as the signal to skip the queue.
 */
using Microsoft.Xna.Framework;
using TelreLin.Engine.Hud;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's queue layout: brackets and spell icons.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>The left bracket's region of the HUD atlas; the right one mirrors it.</summary>
	public static readonly Rectangle Bracket = new(248, 8, 8, 16);

	public static void Queue(QueuePicture queue, Vector2 feet, int atlasWidth, int atlasHeight,
		List<GuiSprite> into)
	{
		ArgumentNullException.ThrowIfNull(queue);
		ArgumentNullException.ThrowIfNull(into);

		Vector2 Uv(float x, float y) => new(x / atlasWidth, y / atlasHeight);

		void Icon(Elements element, Vector2 at, Vector2 scale, Vector4 colour)
		{
			if (IconCell(element) is { } cell)
			{
				var half = IconSize / 2 * scale;
				into.Add(new GuiSprite(at - half, at + half, Uv(cell.Left, cell.Top), Uv(cell.Right, cell.Bottom),
					colour));
			}
		}

		// The recipe's elements still to cast, shown only with the magick.
		var waiting = queue.MagickAlpha > 0 ? queue.Recipe.Count - Math.Min(queue.RecipeFrom, queue.Recipe.Count) : 0;
		if (queue.Icons.Count == 0 && waiting == 0)
		{
			return;
		}

		var recipeAlpha = 0.5f * queue.MagickAlpha;

		var seamY = feet.Y + QueueDrop;
		var left = MathF.Floor(feet.X - BracketDistance);
		var right = MathF.Floor(feet.X + BracketDistance);
		var bracketHalf = new Vector2(Bracket.Width, Bracket.Height) / 2;
		into.Add(new GuiSprite(new Vector2(left, seamY) - bracketHalf, new Vector2(left, seamY) + bracketHalf,
			Uv(Bracket.Left, Bracket.Top), Uv(Bracket.Right, Bracket.Bottom), Vector4.One));
		// The right bracket swaps the left and right texture coordinates, which mirrors the same
		// atlas region.
		into.Add(new GuiSprite(new Vector2(right, seamY) - bracketHalf, new Vector2(right, seamY) + bracketHalf,
			Uv(Bracket.Right, Bracket.Top), Uv(Bracket.Left, Bracket.Bottom), Vector4.One));

		foreach (var element in queue.Icons)
		{
			Icon(element.Element,
				feet + new Vector2(element.Offset.X, element.Offset.Y),
				new Vector2(element.Scale.X, element.Scale.Y),
				new Vector4(element.Colour.X, element.Colour.Y, element.Colour.Z, element.Colour.W));
		}

		// The faded recipe icons take the fixed slots at indices below 5, at half the magick's
		// alpha.
		for (var i = queue.RecipeFrom; i < queue.Recipe.Count && i < 5 && queue.MagickAlpha > 0; i++)
		{
			var at = QueueIcons.SlotOffsets[i];
			Icon(queue.Recipe[i],
				feet + new Vector2(at.X, at.Y), Vector2.One, new Vector4(1, 1, 1, recipeAlpha));
		}
	}
}
