using System;
using System.Collections.Generic;
using System.Linq;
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
/// A physics world: static meshes, bodies, stepping and segment casts.
/// </summary>
public sealed class PhysicsWorld : IDisposable
{
	#region Variables

	/// <summary>
	/// Used for NeverSleeps, since the world allows deactivation for every body.
	/// </summary>
	static readonly TimeSpan NeverDeactivate = TimeSpan.FromDays(365);

	readonly World world;
	bool disposed;
	readonly SegmentQuery segments = new();

	// Every added body, for the friction update.
	readonly HashSet<PhysicsBody> bodies = new();

	#endregion

	#region Constructors

	/// <summary>Create the world.</summary>
	public PhysicsWorld(PhysicsSettings? settings = null)
	{
		Settings = settings ?? PhysicsSettings.Default;
		Settings.Validate();

		world = new World
		{
			Gravity = Vectors.ToJitter(Settings.Gravity),
			SubstepCount = Settings.SubSteps,
			SolverIterations = (Settings.SolverIterations, Settings.RelaxationIterations),
			AllowDeactivation = true,
		};

		// The existing filter, or a triangle edge filter when there is none, is handed to
		// ContactFilter.
		world.NarrowPhaseFilter = new ContactFilter(world, world.NarrowPhaseFilter ?? new TriangleEdgeCollisionFilter());
		// Runs before every substep, so contacts made during the step also get the mixed friction
		// before they are solved.
		world.PreSubStep += _ => MixFriction();
	}

	#endregion

	#region Functions

	/// <summary>The settings.</summary>
	public PhysicsSettings Settings { get; }

	/// <summary>Throw if it's time for that.</summary>
	internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);

	/// <summary>Disposed?</summary>
	public bool IsDisposed => disposed;

	/// <summary><see langword="true"/> while a step runs (from a contact listener).</summary>
	public bool IsStepping { get; private set; }

	/// <summary>Throw while a step runs.</summary>
	internal void ThrowIfStepping()
	{
		ThrowIfDisposed();
		if (IsStepping) throw new InvalidOperationException("the world cannot change during a step (from a contact listener)");
	}

	/// <summary>Add a mesh with no owner.</summary>
	public StaticMesh AddStaticMesh(int material, IReadOnlyList<Vector3> vertices, IReadOnlyList<MeshTriangle> triangles,
		float friction = 1, bool isLevel = true, IMeshSurface? surface = null)
	{
		ThrowIfStepping();
		NonNegative(friction, "friction");
		ArgumentNullException.ThrowIfNull(vertices);
		ArgumentNullException.ThrowIfNull(triangles);

		var points = vertices.Select(v => Vectors.ToJitter(Vectors.ThrowIfNotFinite(v, "vertices"))).ToArray();
		// Three indices per triangle: two triangles fill six slots.
		var indices = new int[triangles.Count * 3];
		for (var itr = 0; itr < triangles.Count; itr++)
		{
			var (a, b, c) = triangles[itr];
			foreach (var index in (ReadOnlySpan<int>)[a, b, c])
			{
				ArgumentOutOfRangeException.ThrowIfNegative(index, nameof(triangles));
				ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, points.Length, nameof(triangles));
			}
			(indices[3 * itr], indices[3 * itr + 1], indices[3 * itr + 2]) = (a, b, c);
		}

		// A degenerate triangle makes Jitter refuse the whole mesh; the mesh is then left without shapes.
		var good = NonDegenerate(points, indices);

		// The count is of usable triangle shapes, so it is zero for a degenerate mesh.
		var mesh = new StaticMesh(material, good.Count, friction, isLevel) { Surface = surface };

		// A surface wants the indices of the original vertices: map each vertex of Jitter's mesh back to its first copy.
		if (surface != null && good.Count > 0)
		{
			var origin = new Dictionary<JVector, int>();
			// TryAdd keeps the first index of a repeated position: if vertices 0 and 5 are equal,
			// both map to 0.
			for (var itr = 0; itr < points.Length; itr++) origin.TryAdd(points[itr], itr);

			// All shapes come from one TriangleMesh, so the first shape's vertex list serves for
			// all of them.
			var vertices2 = good[0].Mesh.Vertices;
			var mapped = new int[vertices2.Length];
			for (var itr = 0; itr < vertices2.Length; itr++) mapped[itr] = origin[vertices2[itr]];
			mesh.SourceVertices = mapped;
		}

		if (good.Count > 0)
		{
			// Only a mesh with usable triangles gets a body. Otherwise Body stays null.
			var body = world.CreateRigidBody();
			body.MotionType = MotionType.Static;
			body.Friction = friction;
			body.Tag = mesh;
			body.AddShapes(good, MassInertiaUpdateMode.Preserve);
			mesh.Body = body;
		}

		return mesh;
	}

	/// <summary>Place a static mesh's body by a rigid transform.</summary>
	public void PlaceStaticMesh(StaticMesh mesh, Matrix4x4 transform)
	{
		ArgumentNullException.ThrowIfNull(mesh);
		ThrowIfStepping();
		// A mesh that got no body, or was already removed, is not placed and raises no error.
		if (mesh.Body is not { } body) return;

		// Summing catches any NaN or infinity at once. A sum of huge finite parts can also
		// overflow and be rejected.
		if (!Matrix4x4.Decompose(transform, out _, out var rotation, out var translation) ||
			!float.IsFinite(translation.X + translation.Y + translation.Z +
				rotation.X + rotation.Y + rotation.Z + rotation.W)
		) throw new ArgumentOutOfRangeException(nameof(transform), transform, "must be a finite rigid transform");

		// Allow a matrix with a scaled-out rotation part.
		rotation = Quaternion.Normalize(rotation);
		// Scale from the matrix is dropped; only rotation and translation reach the body.
		body.Orientation = new JQuaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
		body.Position = Vectors.ToJitter(translation);
	}

	/// <summary>Remove a mesh that is not part of the level.</summary>
	public void RemoveStaticMesh(StaticMesh mesh)
	{
		ArgumentNullException.ThrowIfNull(mesh);
		if (mesh.IsLevel) throw new InvalidOperationException("the level stays");
		RemoveMesh(mesh);
	}

	/// <summary>Remove a level mesh.</summary>
	public void RemoveLevelMesh(StaticMesh mesh)
	{
		ArgumentNullException.ThrowIfNull(mesh);
		if (!mesh.IsLevel) throw new InvalidOperationException("not a level mesh");
		RemoveMesh(mesh);
	}

	/// <summary>Drop a mesh's rigid body; removing an already removed mesh is nothing.</summary>
	void RemoveMesh(StaticMesh mesh)
	{
		ThrowIfStepping();
		// Removing a mesh a second time does nothing.
		if (mesh.IsRemoved) return;
		if (mesh.Body is { } body) world.Remove(body);
		(mesh.Body, mesh.IsRemoved) = (null, true);
	}

	/// <summary>
	/// The points and indices as triangle shapes; none when Jitter finds a degenerate triangle.
	/// </summary>
	static List<TriangleShape> NonDegenerate(JVector[] points, int[] indices)
	{
		// No triangles means no shapes, without building a TriangleMesh.
		if (indices.Length == 0) return [];
		try
		{
			return [.. TriangleShape.CreateAllShapes(new TriangleMesh(points, indices, true))];
		}
		catch (TriangleMesh.DegenerateTriangleException)
		{
			return [];
		}
	}

	/// <summary>Add a body.</summary>
	public PhysicsBody AddBody(BodyShape shape, Vector3 position, float mass, BodyOptions options = BodyOptions.None)
	{
		ThrowIfStepping();
		ArgumentNullException.ThrowIfNull(shape);
		Vectors.ThrowIfNotFinite(position, nameof(position));
		// The negated test also rejects NaN.
		if (!(mass > 0) || !float.IsFinite(mass)) throw new ArgumentOutOfRangeException(nameof(mass), mass, "mass must be positive");

		var jitterShape = ToJitter(shape);
		var body = world.CreateRigidBody();
		// Update lets the shape set the inertia, and SetMassInertia after it scales to the given
		// mass. In the other order, adding the shape would overwrite the mass.
		body.AddShape(jitterShape, MassInertiaUpdateMode.Update);
		body.SetMassInertia(mass);
		body.Position = Vectors.ToJitter(position);

		body.AllowedMotion = options.HasFlag(BodyOptions.LockRotation) ? MotionAxes.Linear : MotionAxes.All;
		body.EnableCcd = options.HasFlag(BodyOptions.Fast);
		if (options.HasFlag(BodyOptions.NeverSleeps)) body.DeactivationTime = NeverDeactivate;
		if (options.HasFlag(BodyOptions.Undamped)) body.Damping = (0, 0);
		if (options.HasFlag(BodyOptions.DisableGravity)) body.AffectedByGravity = false;
		if (options.HasFlag(BodyOptions.Kinematic)) body.MotionType = MotionType.Kinematic;
		// Set last, after the mass has been set from a dynamic body.
		if (options.HasFlag(BodyOptions.Static)) body.MotionType = MotionType.Static;

		var wrapped = new PhysicsBody(this, body, shape);
		// The tag lets segment casts map a Jitter body back to its wrapper.
		body.Tag = wrapped;
		bodies.Add(wrapped);
		return wrapped;
	}

	/// <summary>Set the friction of every contact to the root of the product of the two bodies' frictions.</summary>
	void MixFriction()
	{
		// A contact between two added bodies is visited from both sides and gets the same value
		// twice. Frictions of 0.25 and 1 give 0.5, and either one at zero gives zero.
		foreach (var body in bodies)
		foreach (var contact in body.Identity.Contacts)
			contact.Handle.Data.Friction = MathF.Sqrt(contact.Body1.Friction * contact.Body2.Friction);
	}

	internal static RigidBodyShape ToJitter(BodyShape shape) => shape switch
	{
		SphereShape s => new Jitter2.Collision.Shapes.SphereShape(Positive(s.Radius, nameof(s.Radius))),
		BoxShape b => new Jitter2.Collision.Shapes.BoxShape(Positive(b.Size.X, $"{nameof(b.Size)}.X"), Positive(b.Size.Y, $"{nameof(b.Size)}.Y"), Positive(b.Size.Z, $"{nameof(b.Size)}.Z")),
		CapsuleShape c => new Jitter2.Collision.Shapes.CapsuleShape(Positive(c.Radius, nameof(c.Radius)), NonNegative(c.Length, nameof(c.Length))),
		_ => throw new ArgumentOutOfRangeException(nameof(shape), shape, "unknown shape"),
	};

	static float Positive(float value, string name) =>
		value > 0 && float.IsFinite(value) ? value : throw new ArgumentOutOfRangeException(name, value, "must be positive");

	static float NonNegative(float value, string name) =>
		value >= 0 && float.IsFinite(value) ? value : throw new ArgumentOutOfRangeException(name, value, "must not be negative");

	/// <summary>Remove a body.</summary>
	public void Remove(PhysicsBody body)
	{
		ThrowIfStepping();
		ArgumentNullException.ThrowIfNull(body);
		// Unlike mesh removal, removing twice or from another world throws.
		if (body.IsRemoved || !body.BelongsTo(this)) throw new InvalidOperationException("the body is not in this world");

		world.Remove(body.Body);
		body.IsRemoved = true;
		bodies.Remove(body);
	}

	/// <summary>Advance the world one step of the fixed tick.</summary>
	public void Step(float dt)
	{
		ThrowIfStepping();
		// A zero or negative step would do nothing
		if (!(dt > 0) || !float.IsFinite(dt)) throw new ArgumentOutOfRangeException(nameof(dt), dt, "the time step must be positive");
		// Set while Jitter steps so changes from contact listeners throw. The finally clears it
		// even when the step throws.
		IsStepping = true;
		try { world.Step(dt, false); }
		finally { IsStepping = false; }
	}

	/// <summary>Straight ray from one point to another, nearest hit with a surface normal.</summary>
	/// <remarks>A zero-length segment does not hit. <paramref name="ignore"/> skips the caster's own body; <paramref name="levelOnly"/> skips everything but the level meshes.</remarks>
	public SegmentHit? CastSegment(Vector3 start, Vector3 end, PhysicsBody? ignore = null, bool levelOnly = false)
	{
		ThrowIfDisposed();
		Vectors.ThrowIfNotFinite(start, nameof(start));
		Vectors.ThrowIfNotFinite(end, nameof(end));
		// Returns before the tree is queried, because a zero direction would give no usable
		// fraction.
		if (start == end) return null;

		var hit = segments.Run(world.DynamicTree, start, end, ignore?.Identity, levelOnly, out var proxy, out var normal, out var lambda);

		// A triangle met no later than the tree's hit wins
		if (segments.Triangle is { } triangle && (!hit || segments.TriangleLambda <= lambda))
		{
			// The triangle's normal from its world vertices
			triangle.GetWorldVertices(out var one, out var two, out var three);
			// Not normalized here. SegmentTriangle only accepts a positive determinant, which
			// makes this cross product point against the segment's direction, back toward its
			// start.
			var surface = Vector3.Cross(Vectors.ToNumerics(two) - Vectors.ToNumerics(one), Vectors.ToNumerics(three) - Vectors.ToNumerics(one));
			return World(segments.TriangleLambda, surface, triangle.RigidBody.Tag);
		}

		if (!hit) return null;
		return World(lambda, Vectors.ToNumerics(normal), (proxy as RigidBodyShape)?.RigidBody.Tag);

		// The fraction picks the point, e.g. from (0,0,0) to (10,0,0) at 0.3 gives (3,0,0).
		SegmentHit World(float fraction, Vector3 surface, object? owner) => new(
			Vector3.Lerp(start, end, fraction),
			// A zero normal falls back to pointing back along the segment
			surface == Vector3.Zero ? Vector3.Normalize(start - end) : Vector3.Normalize(surface),
			fraction, (owner as StaticMesh)?.Material, owner as PhysicsBody);
	}

	/// <summary>Destroy the world.</summary>
	public void Dispose()
	{
		// Disposing twice does nothing.
		if (disposed) return;
		disposed = true;
		world.Dispose();
	}

	#endregion
}

/// <summary>
/// What a segment query found first.
/// </summary>
sealed class SegmentQuery
{
	#region Variables

	readonly DynamicTree.RayCastFilterPre pre;
	Vector3 start;
	Vector3 direction;
	object? ignored;
	bool levelOnly;

	#endregion

	#region Constructors

	public SegmentQuery()
	{
		// The delegate is made once, so each query reuses it.
		pre = Visit;
	}

	#endregion

	#region Functions

	/// <summary>How far outside a triangle's edges a segment may pass and still hit it.</summary>
	internal const float EdgeTolerance = 0.0001f;

	/// <summary>The fraction of the nearest triangle hit.</summary>
	public float TriangleLambda { get; private set; }

	/// <summary>The nearest triangle hit.</summary>
	public TriangleShape? Triangle { get; private set; }

	/// <summary>Find the nearest hit; returns its fraction and normal, and with a mesh its triangle's fraction.</summary>
	public bool Run(DynamicTree tree, Vector3 from, Vector3 to, object? ignoreBody, bool levelOnly, out IDynamicTreeProxy proxy, out JVector normal, out float lambda)
	{
		(start, direction) = (from, to - from);
		ignored = ignoreBody; this.levelOnly = levelOnly;
		// Cleared on every run so an earlier query's triangle never leaks into this one.
		TriangleLambda = float.PositiveInfinity; Triangle = null;

		try
		{
			// A maximum fraction of 1 stops the cast at the segment's end.
			return tree.RayCast(Vectors.ToJitter(from), Vectors.ToJitter(direction), 1,
				pre, null, out proxy!, out normal, out lambda);
		}
		finally { ignored = null; }
	}

	/// <summary>Whether <paramref name="proxy"/> is in the way.</summary>
	bool Visit(IDynamicTreeProxy proxy)
	{
		if (proxy is RigidBodyShape shape)
		{
			if (ignored != null && shape.RigidBody == ignored) return false;
			if (shape.RigidBody.Tag is PhysicsBody { IsSuspended: true }) return false;
			if (levelOnly && shape.RigidBody.Tag is not StaticMesh { IsLevel: true }) return false;
		}
		else return false;

		// Triangles are tested here and still return true, so the tree may report its own hit as
		// well. CastSegment keeps whichever is nearer.
		if (proxy is TriangleShape t)
		{
			// A mesh with a surface decides which of its triangles are solid
			if (shape.RigidBody.Tag is StaticMesh { Surface: not null } mesh && !mesh.IsSolid(t)) return false;

			t.GetWorldVertices(out var one, out var two, out var three);
			// The strict comparison keeps the first of equally near triangles.
			if (SegmentTriangle(start, direction, Vectors.ToNumerics(one), Vectors.ToNumerics(two), Vectors.ToNumerics(three), out var lambda) &&
				lambda < TriangleLambda) (Triangle, TriangleLambda) = (t, lambda);
		}

		return true;
	}

	/// <summary>Whether the segment on <paramref name="direction"/> from <paramref name="origin"/> meets the triangle <paramref name="a"/>, <paramref name="b"/>, <paramref name="c"/>; the ray parameter is written when it did.</summary>
	/// <remarks>The tolerance is <see cref="EdgeTolerance"/>.</remarks>
	internal static bool SegmentTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float lambda)
	{
		lambda = 0f;

		var ab = b - a;
		var ac = c - a;

		// Only a positive determinant counts: the triangle must face the segment
		var pvec = Vector3.Cross(direction, ac);
		var det = Vector3.Dot(ab, pvec);
		if (det <= 0f || float.IsFinite(det) == false) return false;

		var tvec = origin - a;
		var u = Vector3.Dot(tvec, pvec) / det;
		// The tolerance lets a segment through an edge shared by two triangles hit one of them
		// despite rounding. For example, u = -0.00005 still counts.
		if (u < -EdgeTolerance || u > 1f + EdgeTolerance) return false;

		var qvec = Vector3.Cross(tvec, ab);
		var v = Vector3.Dot(direction, qvec) / det;
		if (v < -EdgeTolerance || u + v > 1f + EdgeTolerance) return false;

		// Direction spans the whole segment, so lambda is a fraction of it. A hit exactly at the
		// end point, lambda 1, is rejected.
		lambda = Vector3.Dot(ac, qvec) / det;
		return lambda is >= 0f and < 1f; // Within the segment
	}

	#endregion
}
