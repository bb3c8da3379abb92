using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Shadow-map matrices for point and spot lights, in row-vector order, so each product reads from
/// world space outward.
/// </summary>
public static class LightShadowViews
{
    /// <summary>
    /// The world axes the cube's faces look along, with the axis that is up for each face.
    /// </summary>
    /// <remarks>
    /// X, -X, Y, -Y, Z and -Z in that order, the order of a cube map's faces. Up is <b>along Z for the top and the bottom</b>
    /// and Y for the rest, since a face looking along Y can't have Y for up.
    /// </remarks>
    static readonly (Vector3 Looking, Vector3 Up)[] Faces =
    [
        (Vector3.Right, Vector3.Up),
        (Vector3.Left, Vector3.Up),
        (Vector3.Up, Vector3.Forward),
        (Vector3.Down, Vector3.Backward),
        (Vector3.Backward, Vector3.Up),
        (Vector3.Forward, Vector3.Up),
    ];

    /// <summary>
    /// A quarter turn at aspect one makes the six faces tile every direction. Near and far are in
    /// radius units, so far lands on the light's radius.
    /// </summary>
    static readonly Matrix FaceProjection = Matrix.CreatePerspectiveFieldOfView(MathF.PI / 2, 1f, 0.005f, 1f);

    /// <summary>Every face is rendered with its x flipped.</summary>
    static readonly Matrix MirrorX = Matrix.CreateScale(-1f, 1f, 1f);

    /// <summary>
    /// The six views a point light's shadows are made with: one per face of a cube around it.
    /// </summary>
    /// <remarks>
    /// Each is the view and projection together, taking world space into the light's own space, where its radius is one,
    /// and then through a quarter-turn field of view along one of the <see cref="Faces"/>, in their order.
    /// </remarks>
    public static IReadOnlyList<Matrix> PointFaces(Vector3 position, float radius)
    {
        // From the world into the light's space, where the cube around it is unit sized.
        Matrix toLight = Matrix.Invert(Matrix.CreateScale(radius) * Matrix.CreateTranslation(position));
        List<Matrix> views = new();
        // The mirror comes last, flipping clip-space x after the face's projection.
        views.AddRange(Faces.Select(f => toLight * Matrix.CreateLookAt(Vector3.Zero, f.Looking, f.Up) * FaceProjection * MirrorX));
        return views.AsReadOnly();
    }

    /// <summary>
    /// The view and projection a spot light's shadows are made with.
    /// </summary>
    public static Matrix Spot(SpotLighting light)
    {
        ArgumentNullException.ThrowIfNull(light);

        // Which way is up in the light, unless the light is shining straight up or down the world, which makes the first one
        // and every direction with it degenerate.
        Vector3 up = MathF.Abs(Vector3.Dot(light.Direction, Vector3.Up)) >= 0.9f ? Vector3.Forward : Vector3.Up;
        Matrix view = Matrix.CreateLookAt(light.Position, light.Position + light.Direction, up);
        // Twice the cutoff so the whole cone fits, capped below π, which the perspective field of
        // view must stay under. A cutoff of 0.5 gives 1.0.
        return view * Matrix.CreatePerspectiveFieldOfView(Math.Min(light.Cutoff * 2, MathHelper.Pi - 0.01f), 1f, 0.01f, light.Range);
    }
}
