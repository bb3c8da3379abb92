using TelreLin.Game.Install;

namespace TelreLin.Game.Menu;

/// <summary>One row of a settings page: its label, how its value reads and how a step alters it</summary>
public sealed record SettingRow(
	string Label,
	Func<GameSettings, string> Value,
	Func<GameSettings, int, GameSettings>? Turn = null,
	Action? Choose = null, string ValueFont = MenuPage.ItemFont)
{
	/// <summary>
	/// Being init-only, it is set only at creation and is false unless given.
	/// </summary>
	public bool Ranged { get; init; }
}
