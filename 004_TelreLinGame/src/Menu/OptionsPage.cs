using Microsoft.Xna.Framework;
using TelreLin.Engine.Rendering;

namespace TelreLin.Game.Menu;

/// <summary>
/// The CONFIGURE page: the settings submenus rather than settings
/// themselves, each a page of its own (<see cref="SettingsPage"/>).
/// </summary>
public sealed class OptionsPage : MenuPage
{
	public OptionsPage(TomeMenu menu) : base(menu)
	{
		Items.Add(new(Line(0), () => Menu.Push(SettingsPage.Game(Menu))));
		Items.Add(new(Line(1), () => Menu.Push(SettingsPage.Sound(Menu))));
		Items.Add(new(Line(2), () => Menu.Push(SettingsPage.Graphics(Menu))));
		// The plate is entry 3, the same index BackArt is given from Labels.Length.
		Items.Add(new(BackPlate, Back));
		// The first row is held from the start, so keys begin there.
		Selected = 0;
	}

	/// <summary>The labels of the page's three rows</summary>
	static readonly string[] Labels = { "#menu_opt_01", "#menu_opt_03", "#menu_opt_04" };

	public const float Top = 341f;

	public const float Step = 48f;

	/// <summary>
	/// Rows are 48 high from 341, so row 2 spans 437 to 485.
	/// </summary>
	static Rectangle Line(int row) => new(256, (int)(Top + row * Step), 512, 48);

	public override void Draw(MenuPicture picture)
	{
		Title(picture, "#menu_main_06");
		for (int row = 0; row < Labels.Length; row++)
			Text(picture, ItemFont, Menu.Text(Labels[row]), new Vector2(512f, Top + row * Step), ColourOf(row));
		// Rows must stay first in Items for these indices to match their entries.
		BackArt(picture, Labels.Length);
	}
}
