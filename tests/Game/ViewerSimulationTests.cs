using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Threading;
using TelreLin.Game.Viewer;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The viewer's simulation: the keys that page through the catalog, frame a scene and switch cameras.</summary>
public sealed class ViewerSimulationTests
{
    sealed class Host : IGameHost
    {
        public LatestValue<InputState> Input { get; } = new(default);

        public bool ExitRequested { get; private set; }

        public void RequestExit() => ExitRequested = true;
    }

    readonly Host host = new();

    /// <summary>A tick with <paramref name="keys"/> held, after one with nothing held, so each key is a fresh press.</summary>
    void Press(ViewerSimulation simulation, params Keys[] keys)
    {
        foreach (Keys[] held in (Keys[][])[[], keys])
        {
            host.Input.Value = new InputState(true, new KeyboardState(held), default, default, new Point(1280, 720));
            simulation.Tick(1d / 60d);
        }
    }

    [Fact]
    public void PageKeysWrapAroundTheCatalogAndTabJumpsToTheNextSection()
    {
        // Five items: three scenes, then two models.
        ViewerSimulation simulation = new(host, 5, 4, [0, 3]);

        Press(simulation, Keys.PageDown);
        Assert.Equal(0, simulation.Scene);
        Press(simulation, Keys.PageUp);
        Assert.Equal(4, simulation.Scene);
        Press(simulation, Keys.Tab);
        Assert.Equal(0, simulation.Scene);
        Press(simulation, Keys.Tab);
        Assert.Equal(3, simulation.Scene);

        Press(simulation, Keys.Escape);
        Assert.True(host.ExitRequested);
    }

    [Fact]
    public void ALoadedSceneIsFramedWholeAndTheGameCameraFollowsTheKeys()
    {
        ViewerSimulation simulation = new(host, 1, 0);
        BoundingBox bounds = new(new Vector3(-40, -5, -20), new Vector3(60, 15, 30));
        simulation.Loaded.Value = new LoadedScene(0, bounds);

        Press(simulation);
        // Every corner of the scene is in front of the framed camera, within its 60-degree view.
        FreeCamera framed = simulation.Camera;
        Matrix seen = framed.View * Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(60f), 1f, 0.5f, 1000f);
        foreach (float x in (float[])[bounds.Min.X, bounds.Max.X])
        foreach (float y in (float[])[bounds.Min.Y, bounds.Max.Y])
        foreach (float z in (float[])[bounds.Min.Z, bounds.Max.Z])
        {
            Vector4 clip = Vector4.Transform(new Vector4(x, y, z, 1f), seen);
            Assert.True(clip.W > 0 && Math.Abs(clip.X) <= clip.W && Math.Abs(clip.Y) <= clip.W, $"({x}, {y}, {z}) is out of view");
        }

        // G hands the keys to the game camera: W moves its player away from the viewer, the free camera stays.
        Press(simulation, Keys.G);
        ViewerFrame before = new(), after = new();
        simulation.WriteFrame(before, default);
        host.Input.Value = new InputState(true, new KeyboardState(Keys.W), default, default, new Point(1280, 720));
        for (int i = 0; i < 30; i++)
            simulation.Tick(1d / 60d);
        simulation.WriteFrame(after, default);

        Assert.NotNull(after.CurrentGame);
        Assert.True(after.CurrentGame!.Eye.Z < before.CurrentGame!.Eye.Z);
        Assert.Equal(framed, after.Current);
    }

    [Fact]
    public void AShakeMovesTheEyeAndLeavesTheGroundWhereItWas()
    {
        GameCamera still = GameCamera.Initial.Update(0.01f, CameraInputs.None);
        GameCamera shaken = GameCamera.Initial.Shake(30f, 1f).Update(0.01f, CameraInputs.None);

        Assert.Equal(still.Ground, shaken.Ground);
        Assert.NotEqual(still.Eye.Y, shaken.Eye.Y);
    }
}
