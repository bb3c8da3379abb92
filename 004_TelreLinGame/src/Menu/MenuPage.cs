using Microsoft.Xna.Framework;
using TelreLin.Engine;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

/// <summary>
/// One page of a <see cref="TomeMenu"/>: its entries, how the input
/// steers them, and how it draws itself into the menu's picture.
/// </summary>
public abstract class MenuPage
{
	public static readonly Vector4 Ink = new(.1f, .05f, 0f, .7f);
	/// <summary>
	/// An X above 1 is what marks a text as lit, which gives it a shadow in Text.
	/// </summary>
	public static readonly Vector4 Lit = new(1.5f, 1.5f, 1.5f, 1f);
	public static readonly Vector4 Disabled = new(0f, 0f, 0f, .4f);

	/// <summary>The font of the page titles</summary>
	public const string TitleFont = "MenuTitle";

	/// <summary>The item names on their flourishes</summary>
	public const string ItemFont = "MenuOption";

	/// <summary>Helpline text and slider values</summary>
	public const string BoxFont = "MenuDefault";

	/// <summary>Where the title page's BACK plate sits, whoever holds it</summary>
	public static readonly Rectangle BackPlate = new(96, 912, 320, 96);

	/// <summary>The same plate in the stock art, for every entry drawn by hand</summary>
	public static readonly Rectangle BackPlateArt = new(1696, 48, 320, 96);

	/// <summary>
	/// The width of the page the entries are laid out across: the picture's own page size, so half
	/// of it is the page's middle.
	/// </summary>
	public const float BookWidth = MenuPicture.PageSize;

	protected MenuPage(TomeMenu menu) => Menu = menu ?? throw new ArgumentNullException(nameof(menu));

	protected TomeMenu Menu { get; }

	public List<MenuItem> Items { get; } = new();

	/// <summary>The entry the pilgrim (or a page) holds, <c>-1</c> for none; steered by <see cref="Update"/>, the keys and the mouse</summary>
	public int Selected { get; set; } = -1;

	/// <summary>How many turnable pages this page's card spans; 1 save for cards that scroll</summary>
	public virtual int Pages => 1;

	/// <summary>Draws the page into the picture the tome fills.</summary>
	public abstract void Draw(MenuPicture picture);

	/// <summary>Taken whenever the pilgrim comes to this page</summary>
	public virtual void Enter()
	{
	}

	/// <summary>The pilgrim asks to be elsewhere; by default the page is popped off the tome</summary>
	public virtual void Back() => Menu.Pop();

	/// <summary>Time given, in seconds; pages whose readings move on their own carry this out</summary>
	public virtual void Tick(float dt)
	{
	}

	/// <summary>Taken when the delete key is pressed on the page</summary>
	protected virtual void Delete()
	{
	}

	/// <summary>
	/// Reads a frame's worth of <paramref name="input"/> onto the
	/// <see cref="Items"/>: hovering, clicking, stepping and choosing.
	/// </summary>
	public virtual void Update(MenuInput input)
	{
		// Hover is only read when the mouse moves, so a still pointer never overrides a keyboard
		// choice.
		if (input.Moved && input.Page is { } at1)
		{
			int over = Items.FindIndex(i => i.Enabled && i.Area.Contains(Pixel(at1)));
			if (over >= 0 && over != Selected)
			{
				Selected = over;
				Menu.Cue("ui_menu_mouseover");
			}
		}

		if (input.Click && input.Page is { } at)
		{
			int item = Items.FindIndex(i => i.Enabled && i.Area.Contains(Pixel(at)));
			if (item >= 0)
			{
				Selected = item;
				// A slider click steps by side: with Middle at 512, a click at x 400 steps -1.
				if (Items[item] is { Choose: null, Turn: { } turn, Middle: { } middle })
				{
					int direction = at.X < middle ? -1 : 1;
					turn(direction);
					Menu.Cue(direction > 0 ? "ui_menu_increase" : "ui_menu_decrease");
				}
				else
					Choose(Items[item]);
				// Returning keeps the same frame's keys from acting on the entry as well.
				return;
			}
		}

		if (input.Wheel != 0 && Selected >= 0 && Items[Selected].Turn is { } scale)
		{
			scale(input.Wheel);
			Menu.Cue(input.Wheel > 0 ? "ui_menu_increase" : "ui_menu_decrease");
		}

		if (input.Vertical != 0)
			Move(input.Vertical);

		if (input.Horizontal != 0 && Selected >= 0 && Items[Selected].Turn is { } sideways)
		{
			sideways(input.Horizontal);
			Menu.Cue(input.Horizontal > 0 ? "ui_menu_increase" : "ui_menu_decrease");
		}

		// Accept comes before Back and Delete, and only one of the three acts in a frame.
		if (input.Accept && Selected >= 0 && Items[Selected].Enabled)
			Choose(Items[Selected]);
		else if (input.Back)
			Back();
		else if (input.Delete)
			Delete();
	}

	private void Choose(MenuItem item)
	{
		Menu.Cue("ui_menu_select");
		// An entry with neither action still sounds the select cue.
		if (item.Choose is { } choose)
			choose();
		else
			item.Turn?.Invoke(1);
	}

	protected void Move(int way)
	{
		// Without this guard the loop below would never end when no entry is enabled.
		if (Items.Count == 0 || !Items.Any(i => i.Enabled))
			return;
		// From no selection, moving down lands on the first entry and moving up lands on the last.
		// With 4 entries, 0 up gives (0 - 1 + 4) % 4 = 3.
		int item = Selected < 0 ? (way > 0 ? -1 : 0) : Selected;
		do
			item = (item + way + Items.Count) % Items.Count;
		while (!Items[item].Enabled);
		Selected = item;
		Menu.Cue("ui_menu_scroll");
	}

	/// <summary>
	/// Floor rather than a cast, so -0.5 falls to -1 instead of 0.
	/// </summary>
	public static Point Pixel(Vector2 at) => new((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y));

	protected Vector4 ColourOf(int item) =>
		item is >= 0 && item < Items.Count && !Items[item].Enabled ? Disabled :
		item == Selected ? Lit : Ink;

	/// <summary>
	/// Adds a text to the page; a lit text gets an inked shadow beneath it
	/// while the picture's book isn't shown.
	/// </summary>
	protected static void Text(MenuPicture picture, string font, string text,
		Vector2 at, Vector4 colour, TextAlignment alignment = TextAlignment.Center, float scale = 1f, int wrap = 0)
	{
		// The shadow is added first, 2 pixels down and right, so the lit text lies over it.
		if (colour.X > 1f && !picture.Book.Shown)
			picture.PageTexts.Add(new MenuText(font, text, at + new Vector2(2f, 2f),
				alignment, Ink, scale, wrap));
		picture.PageTexts.Add(new MenuText(font, text, at, alignment, colour, scale, wrap));
	}

	protected static void Art(MenuPicture picture, MenuAtlas atlas, Rectangle source,
		Vector2 at, Vector4? colour = null, float saturation = 1f) =>
		picture.PageSprites.Add(new MenuSprite(atlas, source, at,
			new Vector2(source.Width, source.Height), colour ?? Vector4.One, saturation));

	protected void Title(MenuPicture picture, string key)
	{
		Text(picture, TitleFont, Menu.Text(key), new Vector2(512f, 72f),
			Ink, TextAlignment.Center);
	}

	protected void BackArt(MenuPicture picture, int item) =>
		Art(picture, MenuAtlas.Symbols, BackPlateArt, new Vector2(BackPlate.X, BackPlate.Y),
			item == Selected ? new Vector4(1.3f, 1.3f, 1.3f, 1f) : Vector4.One);
}
