namespace TelreLin.Content.Magicka;

/// <summary>
/// A surface a spell lands on.
/// </summary>
public enum CollisionMaterial : byte {
	/// <summary>
	/// Consecutive bytes from 0 to 9 in order. Generic is the default.
	/// </summary>
	Generic,
	Gravel,
	Grass,
	Wood,
	Snow,
	Stone,
	Mud,
	Reflect,
	Water,
	Lava,
}
