using Jitter2.Dynamics;

namespace TelreLin.Physics;

/// <summary>
/// Options controlling how a <see cref="RigidBody"/> is simulated.
/// </summary>
[Flags]
public enum BodyOptions
{
	/// <summary>
	/// No flags: the body may rotate, sleep and move, and is damped.
	/// </summary>
	None = 0,

	/// <summary>Prevent the body from rotating.</summary>
	LockRotation = 1 << 0,

	Fast = 1 << 1,

	/// <summary>Keep the body awake for its whole life.</summary>
	NeverSleeps = 1 << 2,

	/// <summary>Disable damping on the body.</summary>
	Undamped = 1 << 3,

	/// <summary>
	/// Create a static body: it will not move.
	/// </summary>
	Static = 1 << 4,

	/// <summary>
	/// Create a kinematic body: moved only by its set velocity and position, it pushes others.
	/// </summary>
	Kinematic = 1 << 5,

	/// <summary>The world's gravity does not pull the body.</summary>
	DisableGravity = 1 << 6
}
