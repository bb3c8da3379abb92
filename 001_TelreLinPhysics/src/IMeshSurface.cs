namespace TelreLin.Physics;

/// <summary>
/// Per-triangle surface information of a world mesh.
/// </summary>
public interface IMeshSurface
{
	/// <summary>
	/// Whether the triangle is collidable at all.
	/// </summary>
	bool IsSolid(int a, int b, int c);

	/// <summary>
	/// The material's liquid type.
	/// </summary>
	int LiquidMaterial { get; }

	/// <summary>
	/// Whether the surface has no grip.
	/// </summary>
	bool Slippery { get; }
}
