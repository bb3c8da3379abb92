/*
 * Immutable navigation mesh data: vertices plus triangles carrying three ushort corners, nullable
 * neighbours, three costs and movement properties.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record NavTriangle(
    ushort A,
    ushort B,
    ushort C,
    ushort? NeighbourA,
    ushort? NeighbourB,
    ushort? NeighbourC,
    float CostAB,
    float CostBC,
    float CostCA,
    MovementProperties Movement);

public sealed record NavMeshContent(
    IReadOnlyList<Vector3> Vertices,
    IReadOnlyList<NavTriangle> Triangles);
