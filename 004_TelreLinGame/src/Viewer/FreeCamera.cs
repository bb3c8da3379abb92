using Microsoft.Xna.Framework;

#nullable enable

namespace TelreLin.Game.Viewer;

/// <summary>
/// The viewer's fly-through camera: a position and a heading, kept as an immutable value so the simulation can hand
/// the previous and the current pose to the renderer, which blends between them.
/// </summary>
/// <param name="Position">Where the eye is, in world units.</param>
/// <param name="Yaw">The turn about the world's up axis in radians; 0 looks along -Z, as the game camera does.</param>
/// <param name="Pitch">The tilt in radians; negative looks down.</param>
public sealed record FreeCamera(Vector3 Position, float Yaw, float Pitch)
{
    /// <summary>
    /// Just short of straight up or down, so the view never looks along the up vector it is built with.
    /// </summary>
    public const float MaxPitch = MathF.PI / 2f - 0.01f;

    /// <summary>
    /// The tilt a framed scene is looked at with: from above and in front, as the viewer starts.
    /// </summary>
    public const float FramingPitch = -0.4f;

    /// <summary>
    /// Half of the viewer's 60-degree field of view, which a framed scene has to fit in.
    /// </summary>
    const float HalfFieldOfView = MathF.PI / 6f;

    /// <summary>The way the camera looks, a unit vector.</summary>
    public Vector3 Forward => new(
        -MathF.Sin(Yaw) * MathF.Cos(Pitch),
        MathF.Sin(Pitch),
        -MathF.Cos(Yaw) * MathF.Cos(Pitch));

    /// <summary>The camera's right along the ground; moving sideways keeps the height.</summary>
    public Vector3 Right => new(MathF.Cos(Yaw), 0f, -MathF.Sin(Yaw));

    /// <summary>The view matrix the scene is drawn with.</summary>
    public Matrix View => Matrix.CreateLookAt(Position, Position + Forward, Vector3.Up);

    /// <summary>
    /// Turned by <paramref name="yaw"/> and tilted by <paramref name="pitch"/> radians, the tilt held short of
    /// straight up and down.
    /// </summary>
    public FreeCamera Turn(float yaw, float pitch) =>
        this with { Yaw = Yaw + yaw, Pitch = Math.Clamp(Pitch + pitch, -MaxPitch, MaxPitch) };

    /// <summary>
    /// Moved for <paramref name="dt"/> seconds at <paramref name="speed"/> units a second: <paramref name="forward"/>
    /// along the view, <paramref name="right"/> sideways and <paramref name="up"/> along the world's up, each from -1
    /// to 1.
    /// </summary>
    public FreeCamera Move(float forward, float right, float up, float dt, float speed) =>
        this with { Position = Position + (Forward * forward + Right * right + Vector3.Up * up) * (speed * dt) };

    /// <summary>
    /// The pose <paramref name="amount"/> of the way from <paramref name="from"/> to <paramref name="to"/>, for drawing
    /// between two simulation ticks.
    /// </summary>
    public static FreeCamera Lerp(FreeCamera from, FreeCamera to, float amount)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        // The yaw is never wrapped, so blending it straight never takes the long way round.
        return new FreeCamera(
            Vector3.Lerp(from.Position, to.Position, amount),
            MathHelper.Lerp(from.Yaw, to.Yaw, amount),
            MathHelper.Lerp(from.Pitch, to.Pitch, amount));
    }

    /// <summary>
    /// A camera that shows the whole of <paramref name="bounds"/>: looking at its centre with
    /// <see cref="FramingPitch"/>, back far enough that the sphere around it fits the field of view.
    /// </summary>
    public static FreeCamera Framing(BoundingBox bounds)
    {
        Vector3 centre = (bounds.Min + bounds.Max) * 0.5f;
        // An empty scene still gets a camera a unit away rather than one inside its centre.
        float radius = Math.Max((bounds.Max - bounds.Min).Length() * 0.5f, 1f);
        float distance = radius / MathF.Sin(HalfFieldOfView);
        FreeCamera aim = new(centre, 0f, FramingPitch);
        return aim with { Position = centre - aim.Forward * distance };
    }
}
