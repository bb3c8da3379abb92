/*
 * Picks clip planes for the preview and builds the gameplay view and projection. Game blends two
 * camera snapshots, so rendering stays smooth between simulation ticks.
 */
using Microsoft.Xna.Framework;
using TelreLin.Engine.Cameras;

#nullable enable

namespace TelreLin.Game.Viewer;

/// <summary>
/// Projection choice shared by the preview's ordinary and gameplay-rendered scene passes.
/// </summary>
public static class ViewerProjection
{
    public static (float Near, float Far) ClipPlanes(float sceneSize, bool originalPipeline) =>
        originalPipeline
            ? (Math.Clamp(sceneSize / 20, 0.1f, 10), 500)
            : (Math.Max(sceneSize / 7000, 0.5f), Math.Max(sceneSize * 3, 1000));

    public static (Matrix View, Matrix Projection, Vector3 Eye) Game(GameCamera previous,
        GameCamera current, float amount, float aspectRatio)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        // amount 0 gives the previous snapshot and 1 gives the current one.
        var eye = Vector3.Lerp(previous.Eye, current.Eye, amount);
        var fov = MathHelper.Lerp(previous.Fov, current.Fov, amount);
        return (Matrix.CreateLookAt(eye, eye + GameCamera.Direction, Vector3.Up),
            Matrix.CreatePerspectiveFieldOfView(fov, aspectRatio, 105, 500), eye);
    }
}
