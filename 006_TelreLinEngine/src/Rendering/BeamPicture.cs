using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The non-heap values of one <see cref="LevelBatch"/> beam.
/// </summary>
/// <param name="Origin">Start of the ray.</param>
/// <param name="Direction">Direction of travel.</param>
/// <param name="Length">The ray length in model units.</param>
/// <param name="Time">The effect clock since the spell was cast.</param>
/// <param name="Rings">The ray's level of detail.</param>
/// <param name="Branch">Whether the beam branches.</param>
/// <param name="Colour">The beam's colour.</param>
/// <param name="Rows">The cast's rows.</param>
public readonly record struct BeamPicture(
	Vector3 Origin,
	Vector3 Direction,
	float Length,
	float Time,
	int Rings,
	bool Branch,
	Vector3 Colour,
	BeamRows Rows);
