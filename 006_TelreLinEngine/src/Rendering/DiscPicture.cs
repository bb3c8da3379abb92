using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The non-heap values of one <see cref="LevelBatch"/> disc circle.
/// </summary>
/// <param name="Centre">The circle's centre.</param>
/// <param name="Radius">The planned radius.</param>
/// <param name="Turn">The animation counter.</param>
/// <param name="Alpha">The brightness.</param>
/// <param name="Elements">The kind of circle.</param>
public readonly record struct DiscPicture(
	Vector3 Centre,
	float Radius,
	float Turn,
	float Alpha,
	int Elements);
