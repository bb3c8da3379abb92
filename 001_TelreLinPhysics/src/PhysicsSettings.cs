using System.Numerics;

namespace TelreLin.Physics;

/// <summary>
/// How a <see cref="PhysicsWorld"/> simulates.
/// </summary>
/// <param name="Gravity">The pull on every body that gravity affects, in units a second squared.</param>
/// <param name="SubSteps">Substeps a step is cut into; more makes stacks and joints stiffer.</param>
/// <param name="SolverIterations">Iterations of the contact solver a substep.</param>
/// <param name="RelaxationIterations">Iterations that take overlap out after the velocities are solved.</param>
public sealed record PhysicsSettings(Vector3 Gravity, int SubSteps, int SolverIterations, int RelaxationIterations)
{
	/// <summary>Earth's gravity, one substep, and Jitter's own iteration counts.</summary>
	public static PhysicsSettings Default { get; } = new(new Vector3(0, -9.81f, 0), 1, 6, 4);

	/// <summary>Throws when a value is one Jitter cannot take.</summary>
	public void Validate()
	{
		Vectors.ThrowIfNotFinite(Gravity, nameof(Gravity));
		ArgumentOutOfRangeException.ThrowIfLessThan(SubSteps, 1, nameof(SubSteps));
		ArgumentOutOfRangeException.ThrowIfLessThan(SolverIterations, 1, nameof(SolverIterations));
		ArgumentOutOfRangeException.ThrowIfNegative(RelaxationIterations, nameof(RelaxationIterations));
	}
}
