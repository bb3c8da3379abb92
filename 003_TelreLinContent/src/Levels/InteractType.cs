namespace TelreLin.Content.Levels;

/// <summary>
/// What a player sees and may do at a trigger volume.
/// </summary>
public enum InteractType {
	/// <summary>
	/// None is zero, the default. Later members take consecutive values in this order.
	/// </summary>
	None,
	Pick_Up,
	Use,
	Next,
	Push,
	Pull,
	Boost,
	Examine,
	Talk,
	Interact,
	Activate,
	Attack,
	BreakFree,
}
