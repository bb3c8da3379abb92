namespace TelreLin.Content.Levels;

/// <summary>
/// A player's current room.
/// </summary>
public enum RoomType : byte {
	/// <summary>
	/// None is the byte default. The rest are spaced by tens from 10 to 50.
	/// </summary>
	None = 0,
	Generic = 10,
	SmallRoom = 20,
	StoneRoom = 30,
	Cave = 40,
	Forest = 50,
}
