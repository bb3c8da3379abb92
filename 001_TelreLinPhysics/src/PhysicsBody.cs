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
