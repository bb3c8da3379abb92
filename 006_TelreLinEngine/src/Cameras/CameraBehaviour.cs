namespace TelreLin.Engine.Cameras;

/// <summary>
/// What a <see cref="GameCamera"/> steers toward each update.
/// </summary>
public enum CameraBehaviour
{
    /// <summary>The players' focus point, eased toward.</summary>
    FollowPlayers,

    /// <summary>One entity, falling back to the players once it is gone.</summary>
    FollowEntity,

    /// <summary>A fixed point that a script moves the camera to over a time.</summary>
    MoveToTarget,

    /// <summary>The players, jumped to rather than eased toward.</summary>
    FixedFollow,
}
