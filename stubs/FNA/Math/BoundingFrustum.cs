// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>
/// XNA's view frustum, made from a view-projection matrix: six planes whose normals point outward (a point
/// with a positive distance to any of them lies outside), for culling what the camera cannot see.
/// </summary>
public class BoundingFrustum
{
    private Matrix matrix;
    private readonly Plane[] planes = new Plane[6];

    /// <summary>A frustum from a view-projection matrix.</summary>
    public BoundingFrustum(Matrix value) => Matrix = value;

    /// <summary>The view-projection matrix; setting it rebuilds the planes.</summary>
    public Matrix Matrix
    {
        get => matrix;
        set
        {
            matrix = value;
            // Rows of the clip test -w <= x <= w, -w <= y <= w, 0 <= z <= w, written as outward planes.
            Set(0, -value.M13, -value.M23, -value.M33, -value.M43);                                   // near
            Set(1, value.M13 - value.M14, value.M23 - value.M24, value.M33 - value.M34, value.M43 - value.M44); // far
            Set(2, -value.M14 - value.M11, -value.M24 - value.M21, -value.M34 - value.M31, -value.M44 - value.M41); // left
            Set(3, value.M11 - value.M14, value.M21 - value.M24, value.M31 - value.M34, value.M41 - value.M44); // right
            Set(4, value.M12 - value.M14, value.M22 - value.M24, value.M32 - value.M34, value.M42 - value.M44); // top
            Set(5, -value.M14 - value.M12, -value.M24 - value.M22, -value.M34 - value.M32, -value.M44 - value.M42); // bottom
        }
    }

    /// <summary>
    /// Whether the box may be seen: false only when it lies wholly outside one plane (a box just off a
    /// corner of the frustum still counts as seen, which culling can live with).
    /// </summary>
    public bool Intersects(BoundingBox box)
    {
        foreach (Plane plane in planes)
        {
            // The corner furthest against the outward normal: if even it is outside, all are.
            var inner = new Vector3(plane.Normal.X >= 0f ? box.Min.X : box.Max.X,
                plane.Normal.Y >= 0f ? box.Min.Y : box.Max.Y, plane.Normal.Z >= 0f ? box.Min.Z : box.Max.Z);
            if (plane.DotCoordinate(inner) > 0f)
                return false;
        }
        return true;
    }

    /// <summary>Whether the sphere may be seen: false only when it lies wholly outside one plane.</summary>
    public bool Intersects(BoundingSphere sphere)
    {
        foreach (Plane plane in planes)
            if (plane.DotCoordinate(sphere.Center) > sphere.Radius)
                return false;
        return true;
    }

    private void Set(int index, float a, float b, float c, float d)
    {
        // Normalized so that DotCoordinate is a true distance, which the sphere test needs.
        float length = MathF.Sqrt(a * a + b * b + c * c);
        planes[index] = new Plane(new Vector3(a / length, b / length, c / length), d / length);
    }
}
