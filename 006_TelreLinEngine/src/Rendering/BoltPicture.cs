using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The non-heap values of one <see cref="LevelBatch"/> bolt line.
/// </summary>
/// <param name="From">Start of the segment.</param>
/// <param name="To">End of the segment.</param>
/// <param name="Colour">The line's RGB colour.</param>
/// <param name="Brightness">The alpha.</param>
/// <param name="Shape">The line's shape.</param>
public readonly record struct BoltPicture(
	Vector3 From,
	Vector3 To,
	Vector3 Colour,
	float Brightness,
	int Shape);
