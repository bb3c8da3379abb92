namespace TelreLin.Engine.Cameras;

/// <summary>
/// How a <see cref="GameCamera"/> closes the distance to its target.
/// </summary>
public enum CameraInterpolation
{
    /// <summary>Eased: fast while far, slowing as it arrives, carrying its speed between frames.</summary>
    Interpolated,

    /// <summary>At a constant speed, whatever the distance, stopping at the target.</summary>
    Linear,
}
