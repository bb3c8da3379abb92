/*
 * Holds one hit as an immutable value: position, normal, fraction, optional material and body.
 */
using System.Numerics;

namespace TelreLin.Physics;

public readonly record struct SegmentHit(Vector3 Position, Vector3 Normal, float Fraction, int? Material, PhysicsBody? Body);
