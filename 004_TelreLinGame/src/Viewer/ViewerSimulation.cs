using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Threading;

#nullable enable

namespace TelreLin.Game.Viewer;

/// <summary>
/// One finished scene handed from the worker to RenderThread. It is immutable.
/// </summary>
public sealed record LoadedScene(int Scene, BoundingBox Bounds)
{
    /// <summary>The scene's own camera band; null when it has none.</summary>
    public CameraMesh? Mesh { get; init; }
    /// <summary>The level's default camera magnification, if it sets one.</summary>
    public float? Magnify { get; init; }
}

/// <summary>
/// Per-frame message from ViewerSimulation (worker thread) to RenderThread.
/// Carries the free-camera pair and, while it is active, the game-camera pair,
/// so the renderer can interpolate between worker snapshots.
/// </summary>
public sealed class ViewerFrame
{
    public FrameTiming Timing { get; set; }
    public FreeCamera Previous { get; set; } = new(Vector3.Zero, 0, 0);
    public FreeCamera Current { get; set; } = new(Vector3.Zero, 0, 0);
    /// <summary>Game-camera pair; null when the game camera is off this frame.</summary>
    public GameCamera? PreviousGame { get; set; }
    public GameCamera? CurrentGame { get; set; }
    public int Scene { get; set; }
}

/// <summary>
/// Input/admin thread owning preview navigation and scene-selection policy.
/// It talks to RenderThread only through the latest-value frame and the host's
/// load-request/scene-load channels; no renderer state crosses this boundary.
/// </summary>
public sealed class ViewerSimulation(IGameHost host, int sceneCount, int startScene,
    IReadOnlyList<int>? sectionStarts = null, bool gameCamera = false) : ISimulation<ViewerFrame>
{
    public const float Speed = 150, FastSpeed = 600, MouseRadiansPerPixel = 0.005f;
    private FreeCamera previous = new(new Vector3(0, 100, 200), 0, -0.4f);
    private InputState last;
    private int framedScene = -1;
    private LoadedScene? framed;
    // Toggle with G: WASD drive the game camera instead.
    private bool useGameCamera = gameCamera;
    private ViewerGameCamera? game;
    private GameCamera? previousGame;

    public LatestValue<LoadedScene?> Loaded { get; } = new(null);
    public FreeCamera Camera { get; private set; } = new(new Vector3(0, 100, 200), 0, -0.4f);
    /// <summary>
    /// With no scenes the index is 0.
    /// </summary>
    public int Scene { get; private set; } = Math.Clamp(startScene, 0, Math.Max(sceneCount - 1, 0));

    public void Tick(double dt)
    {
        // Snapshots are taken before any input so the renderer interpolates from last tick's
        // state.
        previous = Camera;
        previousGame = game?.Camera;
        var input = host.Input.Value;
        var keys = input.Keyboard;
        if (input.IsActive && keys.IsKeyDown(Keys.Escape)) host.RequestExit();
        // Page keys switch levels in order.
        if (Pressed(input, Keys.PageDown)) Scene = sceneCount == 0 ? 0 : (Scene + 1) % sceneCount;
        // Adding sceneCount keeps the result non-negative, so with 5 scenes, 0 steps back to 4.
        if (Pressed(input, Keys.PageUp)) Scene = sceneCount == 0 ? 0 : (Scene + sceneCount - 1) % sceneCount;
        // Tab jumps to the next section start, wrapping to the first.
        if (Pressed(input, Keys.Tab) && sectionStarts is { Count: > 1 } starts)
        {
            // If no start follows the current scene, this wraps to starts[0]. The clamp guards
            // starts beyond the scene range.
            var jump = starts.FirstOrDefault(s => s > Scene, starts[0]);
            Scene = Math.Clamp(jump, 0, Math.Max(sceneCount - 1, 0));
        }
        var loaded = Loaded.Value;
        // Reframing happens only once the loaded scene matches the selection: on first arrival, or
        // when F is pressed.
        if (loaded is not null && loaded.Scene == Scene
            && (framedScene != Scene || Pressed(input, Keys.F)))
        {
            framedScene = Scene;
            framed = loaded;
            Camera = FreeCamera.Framing(loaded.Bounds);
            // Setting previous too stops the renderer sweeping from the old pose. Dropping the
            // game camera restarts it from the new framing.
            previous = Camera;
            game = null;
        }
        if (Pressed(input, Keys.G))
        {
            useGameCamera = !useGameCamera;
            // Previous also takes the game eye so switching back does not interpolate across the
            // jump.
            if (!useGameCamera && game is not null) Camera = previous = game.Free;
            game = null;
        }
        // The game camera waits until the selected scene is framed.
        if (useGameCamera && game is null && framed is { } f && f.Scene == Scene)
        {
            game = ViewerGameCamera.Start(
                Camera, GroundHeight(f.Bounds), f.Mesh, f.Magnify);
            // Seeds the pair so the first frame does not interpolate from a stale camera.
            previousGame = game.Camera;
        }
        if (game is not null)
        {
            // While inactive the camera still updates with zero movement.
            var through = input.IsActive
                ? (
                    Axis(keys, Keys.D, Keys.A),
                    Axis(keys, Keys.W, Keys.S))
                : (0, 0);
            game = game.Move(through.Item1, through.Item2, (float)dt, MoveSpeed(keys));
        }
        else if (input.IsActive)
        {
            // Both samples must hold the button, so the first press or refocus adds no jump.
            if (last.IsActive && input.Mouse.RightButton == ButtonState.Pressed
                && last.Mouse.RightButton == ButtonState.Pressed)
            {
                Camera = Camera.Turn((input.Mouse.X - last.Mouse.X) * -MouseRadiansPerPixel,
                    -(input.Mouse.Y - last.Mouse.Y) * MouseRadiansPerPixel);
            }
            var forward = Axis(keys, Keys.W, Keys.S);
            var right = Axis(keys, Keys.D, Keys.A);
            // The clamp keeps E plus Space from doubling vertical speed.
            var up = Axis(keys, Keys.E, Keys.Q) + Axis(keys, Keys.Space, Keys.C);
            Camera = Camera.Move(forward, right, Math.Clamp(up, -1, 1), (float)dt, MoveSpeed(keys));
        }
        // Stored every tick, even inactive ones, so Pressed compares against the immediately
        // preceding tick.
        last = input;
    }

    // Ground level at y = 0, held within the scene's vertical extent.
    public static float GroundHeight(BoundingBox bounds) => Math.Clamp(0f, bounds.Min.Y, bounds.Max.Y);

    private bool Pressed(InputState input, Keys key) => input.IsActive
        && input.Keyboard.IsKeyDown(key) && !last.Keyboard.IsKeyDown(key);

    private static float MoveSpeed(KeyboardState keys) =>
        keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift) ? FastSpeed : Speed;

    private static float Axis(KeyboardState keys, Keys positive, Keys negative) =>
        (keys.IsKeyDown(positive) ? 1 : 0) - (keys.IsKeyDown(negative) ? 1 : 0);

    public void WriteFrame(ViewerFrame frame, FrameTiming timing)
    {
        frame.Timing = timing;
        frame.Previous = previous;
        frame.Current = Camera;
        // Both game fields are null together or set together.
        frame.PreviousGame = game is null ? null : previousGame ?? game.Camera;
        frame.CurrentGame = game?.Camera;
        frame.Scene = Scene;
    }
}
