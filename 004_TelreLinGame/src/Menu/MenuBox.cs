namespace TelreLin.Game.Menu;

/// <summary>
/// The answers a box over the menu (<see cref="TomeMenu.Ask"/>) is given to start on, for the boxes
/// whose rows are fixed rather than chosen from a list.
/// </summary>
public static class MenuBox
{
	/// <summary>
	/// The single row of a box that only tells something (a <see cref="MenuLabel{T}"/> of its OK):
	/// the first and only row is the one held.
	/// </summary>
	public const int Ok = 0;
}
