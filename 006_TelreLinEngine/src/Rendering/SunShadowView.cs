using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The orthographic light the sun's shadow map is made with, and where on the ground it looks at.
/// </summary>
/// <remarks>
/// The sun shines parallel, so unlike a spot light it has no position - only a <b>direction</b>, and an <b>orthographic</b>
/// volume to render it through, which follows the focus and is moved a whole texel at a time.
/// </remarks>
/// <param name="SnappedGround">
/// The focus the volume is centred on, after snapping to whole texels, back in world space.
/// </param>
public sealed record SunShadowView(Matrix LightView, Matrix LightProjection, Vector3 SnappedGround)
{
    /// <summary>Half the width of the volume: the width of ground the shadows of the things around the focus can reach.</summary>
    public const float HalfWidth = 30;

    /// <summary>How far the volume reaches towards the sun: a point <i>that</i> far above the focus is the nearest anything is lit from.</summary>
    public const float TowardsLight = 200;

    /// <summary>
    /// How far the volume reaches <i>away</i> from the sun, beyond the focus.
    /// </summary>
    public const float BeyondFocus = 100;

    /// <summary>How far along the camera's forward the focus is put when the ground isn't hit first.</summary>
    public const float FocalDistance = 224;

    /// <summary>The view and projection together, on their own, for when only where things land is wanted.</summary>
    public Matrix LightViewProjection => LightView * LightProjection;

    public static SunShadowView Around(Vector3 direction, Vector3 focus, int mapSize)
    {
        // Zero would make the texel size zero, and the snapping divides by it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapSize);

        // Which way is up in the light, unless the light is shining straight up or down the world, which makes the first one
        // and every direction with it degenerate.
        Vector3 up = MathF.Abs(Vector3.Dot(Vector3.Normalize(direction), Vector3.Up)) > 0.999f ? Vector3.Forward : Vector3.Up;
        // The eye sits at the origin, so the view only rotates; where the volume sits is set by
        // the projection's bounds.
        Matrix view = Matrix.CreateLookAt(Vector3.Zero, direction, up);

        // The focus is snapped to whole texels in light space, so the volume moves a texel at a time and the shadows
        // don't crawl while the camera moves.
        Vector3 focal = Vector3.Transform(focus, view);
        // Texels per world unit: a 2048 map over 60 units gives about 34.1, so the focus moves in
        // steps of about 0.029.
        float texel = mapSize / (2 * HalfWidth);
        Vector3 snapped = new(
            MathF.Floor(focal.X * texel) / texel,
            MathF.Floor(focal.Y * texel) / texel,
            MathF.Floor(focal.Z * texel) / texel);

        // The light looks down -Z, so the volume runs from TowardsLight in front of the snapped focus to BeyondFocus
        // behind it.
        Matrix projection = Matrix.CreateOrthographicOffCenter(
            snapped.X - HalfWidth, snapped.X + HalfWidth,
            snapped.Y - HalfWidth, snapped.Y + HalfWidth,
            -(snapped.Z + TowardsLight), -(snapped.Z - BeyondFocus));

        // Inverting the rotation-only view takes the snapped focus back to world space.
        return new(view, projection, Vector3.Transform(snapped, Matrix.Invert(view)));
    }

    /// <summary>
    /// Where on the ground the volume is centred: <paramref name="forward"/> from <paramref name="camera"/> down to
    /// <paramref name="groundHeight"/> if that is reached within 500 units, otherwise <see cref="FocalDistance"/> along it.
    /// </summary>
    public static Vector3 Focus(Vector3 camera, Vector3 forward, float groundHeight)
    {
        // Forward must point down by more than a hair, or the division below grows without bound.
        if (forward.Y < -0.001f)
        {
            // Distance along forward to the ground plane: a camera at height 20 over ground 0,
            // with a forward.Y of -0.5, gives 40.
            float distance = (camera.Y - groundHeight) / -forward.Y;
            // A distance that isn't positive means the camera is below the ground.
            if (distance > 0 && distance <= 500f)
            {
                return camera + forward * distance;
            }
        }
        return camera + forward * FocalDistance;
    }
}
