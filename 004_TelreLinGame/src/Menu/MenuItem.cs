using Microsoft.Xna.Framework;

namespace TelreLin.Game.Menu;

/// <summary>
/// One entry on a tome page: a place on the page and what answers its
/// turn. <see cref="Turn"/> is for the entries that are altered a
/// step at a time; <see cref="Choose"/> is for those that are
/// simply pressed. An entry with only <see cref="Turn"/> is turned a
/// step on when pressed.
/// </summary>
public sealed class MenuItem
{
	public MenuItem(Rectangle area, Action? choose = null, Action<int>? turn = null)
	{
		Area = area;
		// Entries start enabled.
		Enabled = true;
		Choose = choose;
		Turn = turn;
	}

	/// <summary>Where the entry is laid out on the page.</summary>
	public Rectangle Area { get; set; }

	/// <summary>
	/// A disabled entry is passed over by hovering, clicking, stepping and choosing, and is drawn
	/// in the Disabled colour.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// Taken when the entry is pressed; absent, pressing turns the
	/// entry one step on through <see cref="Turn"/>.
	/// </summary>
	public Action? Choose { get; }

	/// <summary>Alters the entry one step either way.</summary>
	public Action<int>? Turn { get; }

	/// <summary>
	/// The page x that splits a slider: a click left of it is a step
	/// back, one right of it a step on. Absent, a click presses the
	/// entry.
	/// </summary>
	public float? Middle { get; init; }
}
