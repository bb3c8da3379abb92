using System.Numerics;
using System.Runtime.CompilerServices;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;
using Jitter2.DataStructures;
using Jitter2.LinearMath;

namespace TelreLin.Physics;

/// <summary>
/// A shape a body can have.
/// </summary>
public abstract record BodyShape;

/// <summary>A sphere around the origin.</summary>
/// <param name="Radius">The radius.</param>
public sealed record SphereShape(float Radius) : BodyShape;

/// <summary>A box around the origin.</summary>
/// <param name="Size">The full extents.</param>
public sealed record BoxShape(Vector3 Size) : BodyShape;

/// <summary>A capsule along the Z axis, around the origin.</summary>
/// <param name="Radius">The radius of the round ends.</param>
/// <param name="Length">The length of the middle; the whole is <c>Length + 2 * Radius</c>.</param>
public sealed record CapsuleShape(float Radius, float Length) : BodyShape;

/// <summary>
/// A moving body of a <see cref="PhysicsWorld"/>: a Jitter rigid body with the engine's options,
/// its contact listener and the object it belongs to.
/// </summary>
public sealed class PhysicsBody
{
	readonly PhysicsWorld world;

	// What Suspend changed, to be put back by Resume.
	(MotionType Motion, JVector Velocity, JVector Spin)? suspended;

	/// <summary>Internal, so bodies come only from <see cref="PhysicsWorld.AddBody"/>.</summary>
	internal PhysicsBody(PhysicsWorld world, RigidBody body, BodyShape shape)
	{
		this.world = world;
		Body = body;
		Shape = shape;
	}

	/// <summary>The Jitter body behind this one.</summary>
	internal RigidBody Body { get; }

	/// <summary>The Jitter body that stands for this one in queries and contacts.</summary>
	internal RigidBody Identity => Body;

	/// <summary>Whether the body was made by <paramref name="other"/>.</summary>
	internal bool BelongsTo(PhysicsWorld other) => ReferenceEquals(world, other);

	/// <summary>True once the body is gone from its world.</summary>
	public bool IsRemoved { get; internal set; }

	/// <summary>The shape the body was made with or last given by <see cref="Reshape"/>.</summary>
	public BodyShape Shape { get; private set; }

	/// <summary>Decides how contacts of this body are treated; null lets every contact collide.</summary>
	public IContactListener? Listener { get; set; }

	/// <summary>The engine object this body belongs to, or null.</summary>
	public object? Tag { get; set; }

	/// <summary>What wading and explosions pass through, as with <see cref="StaticMesh.Passable"/>.</summary>
	public bool Passable { get; set; }

	/// <summary>Whether this body goes through passable meshes and bodies instead of hitting them.</summary>
	public bool PassesPassableMeshes { get; set; }

	/// <summary>Whether the listener hears contacts with the liquid (not solid) triangles of a mesh.</summary>
	public bool FeelsLiquids { get; set; }

	/// <summary>Whether the body never moves by the simulation.</summary>
	public bool IsStatic => Body.MotionType == MotionType.Static;

	/// <summary>Whether <see cref="Suspend"/> took the body out of the simulation.</summary>
	public bool IsSuspended => suspended is not null;

	/// <summary>The centre of the body.</summary>
	public Vector3 Position
	{
		get => Body.Position.ToNumerics();
		set => Body.Position = Vectors.ThrowIfNotFinite(value, nameof(Position)).ToJitter();
	}

	/// <summary>The linear velocity, in units a second.</summary>
	public Vector3 Velocity
	{
		get => Body.Velocity.ToNumerics();
		set => Body.Velocity = Vectors.ThrowIfNotFinite(value, nameof(Velocity)).ToJitter();
	}

	/// <summary>The angular velocity, in radians a second about its axis.</summary>
	public Vector3 AngularVelocity
	{
		get => Body.AngularVelocity.ToNumerics();
		set => Body.AngularVelocity = Vectors.ThrowIfNotFinite(value, nameof(AngularVelocity)).ToJitter();
	}

	/// <summary>The body's turn in the world.</summary>
	public Quaternion Orientation
	{
		get
		{
			var q = Body.Orientation;
			return new Quaternion(q.X, q.Y, q.Z, q.W);
		}
		set
		{
			var q = Quaternion.Normalize(value);
			Body.Orientation = new JQuaternion(q.X, q.Y, q.Z, q.W);
		}
	}

	/// <summary>The mass given when the body was added.</summary>
	public float Mass => Body.Mass;

	/// <summary>Gives the body a new mass, its inertia scaled to match.</summary>
	public void SetMass(float mass)
	{
		world.ThrowIfStepping();
		if (!(mass > 0) || !float.IsFinite(mass)) throw new ArgumentOutOfRangeException(nameof(mass), mass, "mass must be positive");
		Body.SetMassInertia(mass);
	}

	/// <summary>How much the body resists sliding; contacts mix it with the other side's.</summary>
	public float Friction
	{
		get => Body.Friction;
		set => Body.Friction = value;
	}

	/// <summary>Bounciness, from 0 (none) to 1.</summary>
	public float Restitution
	{
		get => Body.Restitution;
		set => Body.Restitution = value;
	}

	/// <summary>Whether the world's gravity pulls the body.</summary>
	public bool AffectedByGravity
	{
		get => Body.AffectedByGravity;
		set => Body.AffectedByGravity = value;
	}

	/// <summary>Gives the body a new shape, keeping its mass.</summary>
	public void Reshape(BodyShape shape)
	{
		ArgumentNullException.ThrowIfNull(shape);
		world.ThrowIfStepping();
		var mass = Body.Mass;
		var jitter = PhysicsWorld.ToJitter(shape);
		Body.ClearShapes(MassInertiaUpdateMode.Preserve);
		Body.AddShape(jitter, MassInertiaUpdateMode.Update);
		Body.SetMassInertia(mass);
		Shape = shape;
	}

	/// <summary>
	/// Takes the body out of the simulation while its owner is stored: it stops, touches nothing and is
	/// seen by no cast, until <see cref="Resume"/>.
	/// </summary>
	public void Suspend()
	{
		world.ThrowIfStepping();
		if (suspended is not null) return;
		suspended = (Body.MotionType, Body.Velocity, Body.AngularVelocity);
		Body.MotionType = MotionType.Static;
	}

	/// <summary>Puts a suspended body back as it was.</summary>
	public void Resume()
	{
		world.ThrowIfStepping();
		if (suspended is not { } was) return;
		suspended = null;
		Body.MotionType = was.Motion;
		if (was.Motion != MotionType.Static) (Body.Velocity, Body.AngularVelocity) = (was.Velocity, was.Spin);
	}
}
