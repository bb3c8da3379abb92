namespace TelreLin.Content.Magicka;

/// <summary>
/// What an AI event does when it runs.
/// </summary>
public enum AIEventType {
	/// <summary>
	/// Members number from zero in order. Move is the default value.
	/// </summary>
	Move,
	Animation,
	Face,
	Kill,
	Loop,
}
