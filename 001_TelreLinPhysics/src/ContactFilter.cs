using System.Numerics;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;

namespace TelreLin.Physics;

/// <summary>
/// Jitter's narrow-phase filter for a <see cref="PhysicsWorld"/>: after the filter it wraps has kept a
/// contact, asks the listener of each body how to treat it, tells a mesh's <see cref="StaticMesh.Touched"/>,
/// and keeps for the solver only the contacts both sides let collide.
/// </summary>
/// <param name="world">The Jitter world whose contacts are filtered; the filter needs nothing else of it.</param>
/// <param name="inner">The filter that runs first, e.g. Jitter's triangle edge filter.</param>
sealed class ContactFilter(World world, INarrowPhaseFilter inner) : INarrowPhaseFilter
{
	/// <inheritdoc/>
	public bool Filter(RigidBodyShape shapeA, RigidBodyShape shapeB, ref JVector pointA, ref JVector pointB, ref JVector normal, ref float penetration)
	{
		if (!inner.Filter(shapeA, shapeB, ref pointA, ref pointB, ref normal, ref penetration)) return false;

		object? a = shapeA.RigidBody.Tag, b = shapeB.RigidBody.Tag;
		// A stored entity's body touches nothing until it is resumed.
		if (a is PhysicsBody { IsSuspended: true } || b is PhysicsBody { IsSuspended: true }) return false;

		// The liquid part of a surface never holds a body up: only those that feel liquids hear of it.
		var liquid = IsLiquid(shapeA) || IsLiquid(shapeB);
		if (!liquid && (Passes(a, b) || Passes(b, a))) return false;

		// Jitter pushes B along the normal and A against it, so each side sees the normal pointing to itself.
		var push = normal.ToNumerics();
		var response = Strongest(
			Report(a, b, pointB.ToNumerics(), -push, penetration, liquid),
			Report(b, a, pointA.ToNumerics(), push, penetration, liquid));
		return !liquid && response == ContactResponse.Collide;
	}

	/// <summary>Whether the shape is a triangle that its mesh's surface calls not solid.</summary>
	static bool IsLiquid(RigidBodyShape shape) =>
		shape is TriangleShape triangle && triangle.RigidBody.Tag is StaticMesh { Surface: not null } mesh && !mesh.IsSolid(triangle);

	/// <summary>Whether <paramref name="self"/> goes through <paramref name="other"/>.</summary>
	static bool Passes(object? self, object? other) =>
		self is PhysicsBody { PassesPassableMeshes: true } && other is StaticMesh { Passable: true } or PhysicsBody { Passable: true };

	/// <summary>
	/// Hands the contact to <paramref name="self"/>'s listener and, when it is not ignored, to the other
	/// side's <see cref="StaticMesh.Touched"/>; a side that is no body lets it collide.
	/// </summary>
	static ContactResponse Report(object? self, object? other, Vector3 point, Vector3 normal, float penetration, bool liquid)
	{
		if (self is not PhysicsBody body) return ContactResponse.Collide;
		if (liquid && !body.FeelsLiquids) return ContactResponse.Ignore;

		var contact = new Contact(point, Vector3.Normalize(normal), penetration, other as PhysicsBody, other as StaticMesh, liquid);
		var response = body.Listener?.OnContact(body, in contact) ?? ContactResponse.Collide;
		if (response != ContactResponse.Ignore && other is StaticMesh { Touched: { } touched }) touched(body, contact);
		return response;
	}

	/// <summary>Of two answers the one that does the least: ignoring beats passing through beats colliding.</summary>
	static ContactResponse Strongest(ContactResponse one, ContactResponse two) =>
		one == ContactResponse.Ignore || two == ContactResponse.Ignore ? ContactResponse.Ignore
		: one == ContactResponse.PassThrough || two == ContactResponse.PassThrough ? ContactResponse.PassThrough
		: ContactResponse.Collide;
}
