/*
 * Builds a navigation mesh from level content. The level's own nav mesh becomes the base surface.
 * Each tree of animated parts is then walked depth-first, composing every part's first-keyframe
 * pose with its parent's world matrix. Any part that has a nav mesh is placed by that transform
 * and added, and it can be recorded per part in a dictionary the caller supplies. XNA matrices are
 * copied into System.Numerics form before placement.
 */
using System.Numerics;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Navigation;
using Microsoft.Xna.Framework;
using Vector3 = System.Numerics.Vector3;
using NavTriangle = TelreLin.Gameplay.Navigation.NavTriangle;

namespace TelreLin.Engine.Navigation;

public static class LevelNavigation
{
    public static NavMesh From(LevelModelContent level, IDictionary<AnimatedLevelPartContent, NavSurface>? parts = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        NavMesh mesh = new NavMesh(Surface(level.NavMesh));
        foreach (AnimatedLevelPartContent part in level.AnimatedParts)
            AddPart(mesh, part, Matrix.Identity, parts);
        return mesh;
    }

    public static NavSurface Surface(NavMeshContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        List<Vector3> vertices = [];
        vertices.AddRange(content.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)));
        List<NavTriangle> triangles = [];
        // A null neighbour becomes ushort.MaxValue, which marks an open edge. The movement value
        // is cast straight to NavMovement.
        triangles.AddRange(content.Triangles.Select(t => new NavTriangle(t.A, t.B, t.C, t.NeighbourA ?? ushort.MaxValue, t.NeighbourB ?? ushort.MaxValue, t.NeighbourC ?? ushort.MaxValue, t.CostAB, t.CostBC, t.CostCA, (NavMovement)t.Movement)));
        return new NavSurface(vertices, triangles);
    }

    /// <summary>
    /// Copies all sixteen elements in the same row-major order, so the element layout is unchanged.
    /// </summary>
    public static Matrix4x4 ToNumerics(Matrix m)
        => new Matrix4x4(
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44);

    private static void AddPart(NavMesh mesh, AnimatedLevelPartContent part, Matrix parent, IDictionary<AnimatedLevelPartContent, NavSurface>? parts)
    {
        // Uses the pose of the first animation frame, or identity if there is none. With XNA row
        // vectors, local * parent applies the part's pose before its parent's.
        Matrix world = (part.Animation.Count > 0 ? LevelParts.PoseMatrix(part.Animation[0].Pose) : Matrix.Identity) * parent;
        Matrix4x4 transform = ToNumerics(world);
        // A non-finite transform skips this part and its whole subtree.
        if (!IsFinite(transform))
            return;
        if (part.NavMesh is { } content)
        {
            NavSurface surface = Surface(content);
            // If Place fails, the return also drops every child of this part.
            if (!surface.Place(transform))
                return;
            mesh.AddPart(surface);
            // With TryAdd, a part that is already a key keeps its first surface. Passing null
            // skips recording.
            parts?.TryAdd(part, surface);
        }
        // Children compose with this part's world matrix, even when the part has no nav mesh.
        foreach (AnimatedLevelPartContent child in part.Children)
            AddPart(mesh, child, world, parts);
    }

    /// <summary>
    /// Any NaN or infinity makes the sum non-finite. A sum of huge finite values that overflows is
    /// also rejected.
    /// </summary>
    private static bool IsFinite(Matrix4x4 m) => float.IsFinite(m.M11 + m.M12 + m.M13 + m.M14 + m.M21 + m.M22 + m.M23 + m.M24 + m.M31 + m.M32 + m.M33 + m.M34 + m.M41 + m.M42 + m.M43 + m.M44);
}
