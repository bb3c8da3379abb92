using Microsoft.Xna.Framework;
using TelreLin.Engine;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

/// <summary>
/// A parchment of choices laid over the screen: a line of text above
/// rows to be scrolled along and chosen of, in the stock art's
/// <c>MessageBox</c> look.
/// </summary>
public sealed class MessageBox
{
	/// <summary>The parchment's place in the stock art: 448 by 560</summary>
	public static readonly Rectangle Parchment = new(0, 464, 448, 560);

	/// <summary>The width the text is wrapped to</summary>
	public const int TextWidth = 403;

	/// <summary>The most rows the parchment shows at once; more scroll</summary>
	public const int MaxRows = 10;

	string text;
	IReadOnlyList<string> options;
	Action<int?> done;
	string optionFont;
	int scroll;

	public MessageBox(string text, IReadOnlyList<string> options, int chosen, Action<int?> done, string optionFont = MenuPage.BoxFont)
	{
		this.text = text;
		this.options = options;
		this.done = done;
		this.optionFont = optionFont;
		// An empty list still gives Selected 0, though no row shows.
		Selected = Math.Clamp(chosen, 0, Math.Max(0, options.Count - 1));
		// Scrolls so the chosen row is the last one shown: chosen 14 gives scroll 5, showing rows
		// 5 to 14.
		scroll = Math.Max(0, Selected - MaxRows + 1);
	}

	public int Selected { get; private set; }

	/// <summary>Where each shown row lies, top to bottom</summary>
	public IEnumerable<(int Index, Rectangle Area)> Rows(int width, int height, float lineHeight)
	{
		// With a height of 720, rows start at 400 under a text, and at 360 - 280 + 70 = 150
		// without one.
		int top = (int)(height / 2f + (text.Length > 0 ? 40f : -Parchment.Height / 2f + 70f));
		for (int row = 0; row < Math.Min(MaxRows, options.Count - scroll); row++)
			yield return (scroll + row, new Rectangle(width / 2 - Parchment.Width / 2 + 24, (int)(top + row * lineHeight), Parchment.Width - 48, (int)lineHeight));
	}

	/// <summary>
	/// Reads a frame's worth of the parchment away; <paramref name="cue"/>
	/// carries <c>ui_menu_mouseover</c>, <c>ui_menu_select</c> and
	/// <c>ui_menu_scroll</c>, and the box's callback the chosen index or
	/// none, backing away.
	/// </summary>
	public void Update(MenuInput input, int width, int height, float lineHeight, Action<string> cue)
	{
		var rows = Rows(width, height, lineHeight).ToList();
		if (input.Moved)
		{
			// Rows are hit in window coordinates. A miss yields the default tuple, whose zero
			// width marks it as no row.
			var at = rows.FirstOrDefault(r => r.Area.Contains(input.Screen));
			if (at.Area.Width > 0 && at.Index != Selected)
			{
				Selected = at.Index;
				cue("ui_menu_mouseover");
			}
		}
		if (input.Click)
		{
			var at = rows.FirstOrDefault(r => r.Area.Contains(input.Screen));
			if (at.Area.Width > 0)
			{
				cue("ui_menu_select");
				done(at.Index);
				// Returning keeps a same-frame Accept or Back from calling done a second time.
				return;
			}
		}
		// Keys outrank the wheel. The wheel is negated, so rolling it up moves up the list.
		int way = input.Vertical != 0 ? input.Vertical : -input.Wheel;
		if (way != 0 && options.Count > 0)
		{
			Selected = Math.Clamp(Selected + way, 0, options.Count - 1);
			// Keeps the chosen row in view: with scroll 0, choosing row 10 moves scroll to 1.
			scroll = Math.Clamp(scroll, Math.Max(0, Selected - MaxRows + 1), Selected);
			cue("ui_menu_scroll");
		}
		if (input.Accept)
		{
			cue("ui_menu_select");
			// Accepting an empty list reports none.
			done(options.Count > 0 ? Selected : null);
		}
		else if (input.Back)
			done(null);
	}

	public void Draw(MenuPicture picture, int width, int height, float lineHeight)
	{
		ArgumentNullException.ThrowIfNull(picture);

		Vector2 at = new(width / 2f - Parchment.Width / 2f, height / 2f - Parchment.Height / 2f);
		picture.ScreenSprites.Add(new MenuSprite(MenuAtlas.Symbols, Parchment, at,
			new Vector2(Parchment.Width, Parchment.Height), Vector4.One));
		if (text.Length > 0)
			picture.ScreenTexts.Add(new MenuText(MenuPage.BoxFont, text,
				new Vector2(width / 2f, at.Y + 90f), TextAlignment.Center,
				MenuPage.Ink, 1f, TextWidth));
		foreach ((int index, Rectangle area) in Rows(width, height, lineHeight))
			picture.ScreenTexts.Add(new MenuText(optionFont, options[index],
				new Vector2(width / 2f, area.Y), TextAlignment.Center,
				index == Selected ? MenuPage.Lit : MenuPage.Ink));
	}
}
