using System.Numerics;

namespace TelreLin.Physics;

/// <summary>
/// One contact as the body it is reported to sees it.
/// </summary>
/// <param name="Point">Where the contact is on the other side, in world space: on a liquid, its surface.</param>
/// <param name="Normal">The unit normal pointing from the other side toward that body; Y above zero means the other side is below.</param>
/// <param name="Penetration">How deep the two overlap; negative while they are still apart.</param>
/// <param name="OtherBody">The other body, or null when the other side is a mesh.</param>
/// <param name="OtherMesh">The other mesh, or null when the other side is a body.</param>
/// <param name="Liquid">Whether the other side is the liquid (not solid) part of a mesh's surface.</param>
public readonly record struct Contact(
	Vector3 Point,
	Vector3 Normal,
	float Penetration,
	PhysicsBody? OtherBody,
	StaticMesh? OtherMesh,
	bool Liquid);
