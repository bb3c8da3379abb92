/*
 * Builds a closed sphere mesh around a centre. The vertex list holds the apex and nadir at indices
 * 0 and 1, then five rings of twelve points each. The triangle list fans each pole onto its
 * nearest ring and joins each pair of neighbouring rings with quads.
 */
using System.Numerics;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>Closed meshes for the shapes a shield takes as entities.</summary>
public static class Shapes
{
    /// <summary>A sphere: one apex, five rings of twelve points, one nadir.</summary>
    public static (List<Vector3> Triangles, List<MeshTriangle> Index) Ball(Vector3 centre, float radius)
    {
        const int Slices = 12;
        const int Rings = 5;

        // Maps a one-based ring and a slice to a vertex index, with the modulo closing the seam:
        // At(1, 12) = 2 + 0 + 0 = 2.
        int At(int stack, int slice) => 2 + (stack - 1) * Slices + slice % Slices;

        var triangles = new List<Vector3> { centre + Vector3.UnitY * radius, centre - Vector3.UnitY * radius };
        for (int stack = 1; stack <= Rings; ++stack)
        {
            // The altitude runs from π/6 to 5π/6, so no ring lands on a pole.
            float altitude = MathF.PI * stack / (Rings + 1);
            for (int slice = 0; slice < Slices; ++slice)
            {
                float around = 2f * MathF.PI * slice / Slices;
                triangles.Add(centre + new Vector3(MathF.Sin(altitude) * MathF.Cos(around),
                    MathF.Cos(altitude), MathF.Sin(altitude) * MathF.Sin(around)) * radius);
            }
        }

        var index = new List<MeshTriangle>();
        for (int slice = 0; slice < Slices; ++slice)
        {
            index.Add(new MeshTriangle(0, At(1, slice + 1), At(1, slice)));
            // The nadir fan lists its ring points in the opposite order to the apex fan.
            index.Add(new MeshTriangle(1, At(Rings, slice), At(Rings, slice + 1)));
            for (int stack = 1; stack < Rings; ++stack)
            {
                // Each quad between two rings is split into two triangles.
                index.Add(new MeshTriangle(At(stack, slice), At(stack, slice + 1), At(stack + 1, slice + 1)));
                index.Add(new MeshTriangle(At(stack, slice), At(stack + 1, slice + 1), At(stack + 1, slice)));
            }
        }
        return (triangles, index);
    }
}
