/*
 * Pairs a simulated player position with the gameplay camera so the viewer can run the real camera
 * state machine without a game. Start places the player on the ground where the free camera points
 * and primes the camera, and Move shifts the player and advances the camera. Free turns the result
 * back into a free camera. Each step returns a new record.
 */
using Microsoft.Xna.Framework;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;

#nullable enable

namespace TelreLin.Game.Viewer;

/// <summary>
/// The viewer's wrapper around the true game camera state machine.
/// </summary>
public sealed record ViewerGameCamera(Vector3 Player, GameCamera Camera)
{
    private static CameraInputs Following(Vector3 player) =>
        CameraInputs.None with { Players = player, LocalPlayers = [player] };

    public static ViewerGameCamera Start(FreeCamera free, float groundHeight,
        CameraMesh? mesh, float? magnify)
    {
        ArgumentNullException.ThrowIfNull(free);
        var player = TelreLin.Engine.Rendering.SunShadowView.Focus(free.Position, free.Forward, groundHeight);
        player.Y = groundHeight;
        // Magnification is used only when positive and finite; null, 0, -2, NaN or infinity all
        // fall back to 1.
        var camera = (GameCamera.Initial with { Mesh = mesh }).WithDefaultMagnification(
            magnify is > 0 and var positive && float.IsFinite(positive) ? positive : 1)
            .Release(0f)
            .At(player);
        // The zero-length update settles the camera on the player before the first real frame.
        return new ViewerGameCamera(player, camera.Update(0, Following(player)));
    }

    /// <summary>
    /// Yaw is 0 and pitch comes from the fixed Direction, so only the eye position carries over.
    /// </summary>
    public FreeCamera Free => new(Camera.Eye, 0, MathF.Asin(GameCamera.Direction.Y));

    public ViewerGameCamera Move(float right, float forward, float dt, float speed)
    {
        // Forward is -Z: forward 1, speed 150 and dt 0.1 move the player 15 units toward -Z.
        var player = Player + new Vector3(right, 0, -forward) * speed * dt;
        return new ViewerGameCamera(player, Camera.Update(dt, Following(player)));
    }
}
