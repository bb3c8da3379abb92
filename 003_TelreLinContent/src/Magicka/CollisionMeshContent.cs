/*
 * Describes a collision mesh as vertex positions and indexed triangles.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Each index refers to a position in Vertices.
/// </summary>
public readonly record struct CollisionTriangle(int I0, int I1, int I2);

public sealed record CollisionMeshContent(
    IReadOnlyList<Vector3> Vertices, IReadOnlyList<CollisionTriangle> Triangles);
