using Microsoft.Xna.Framework;
using TelreLin.Content;
using TelreLin.Content.Xnb;
using TelreLin.Engine;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;

namespace TelreLin.Game;

/// <summary>
/// The root window. A simulation thread ticks at 60 Hz while the game thread renders from
/// an interpolated snapshot; Escape closes the window. With content it also warms up the
/// game's effects.
/// </summary>
public sealed class TelreLinGame : ThreadedGame<GameFrame>
{
    private readonly GameOptions options;
    private ShaderLibrary? shaders;
    private int framesShown;

    /// <summary>Frames drawn before <c>--screenshot</c> saves the window, as the other games wait.</summary>
    private const int ScreenshotAfterFrames = 30;

    /// <summary>
    /// 60.0 is the tick rate, so Tick normally gets dt of about 1/60 s.
    /// </summary>
    public TelreLinGame(GameOptions options)
        : base(static () => new GameFrame(), 60.0)
    {
        ArgumentNullException.ThrowIfNull(options);
        this.options = options;
        Window.Title = "TelreLin";
    }

    /// <summary>The exit code the launcher returns (non-zero when <c>--check-effects</c>
    /// found an effect that cannot load).</summary>
    public int ExitCode { get; private set; }

    protected override void LoadContent()
    {
        base.LoadContent();
        if (options.ContentDirectory is null)
        {
            return; // empty window
        }

        // Under --check-effects the exit code starts at 1, so closing the window before the warmup
        // reports still exits non-zero.
        ExitCode = options.CheckEffects ? 1 : 0;
        var loader = new ContentLoader(new ContentFileSystem(options.ContentDirectory), XnbReaderRegistry.Magicka);
        shaders = new ShaderLibrary(
            new ShaderSource(loader, GraphicsDriver.HasOwnFna3d()), GpuWork);

        // The warmup runs off the load path and reports once; --check-effects ends the
        // session on the verdict, and the report is printed either way.
        ShaderLibrary? loaded = shaders;
        // The continuation runs on a pool thread through TaskScheduler.Default, not on the game
        // thread.
        _ = Task.Run(() => EffectWarmup.Run(loaded, GpuWork))
            .ContinueWith(task =>
            {
                // A cancelled warmup prints nothing and leaves ExitCode at its start value.
                if (task.IsCanceled)
                {
                    return;
                }

                // A faulted warmup becomes a report with one error line, so something is always
                // printed.
                var report = task.IsCompletedSuccessfully
                    ? task.Result
                    : new EffectWarmupReport(
                        [],
                        [],
                        ["warmup: " + task.Exception?.GetBaseException().Message]);
                Console.WriteLine(report.Summary);
                if (options.CheckEffects)
                {
                    ExitCode = report.ExitCode;
                    RequestExit();
                }
            }, TaskScheduler.Default);
    }

    protected override void UnloadContent()
    {
        // shaders is null when no content was given.
        shaders?.Dispose();
        base.UnloadContent();
    }

    /// <summary>Minimal live content: a self-animating pattern driven by both threads.</summary>
    protected override ISimulation<GameFrame> CreateSimulation()
    {
        return new Simulation(this);
    }

    protected override void Render(GameFrame frame, TimeSpan now)
    {
        // frame is null before the first snapshot, and the phase is then 0. With previous 1.0,
        // current 1.0133 (0.8 rad/s over 1/60 s) and alpha 0.5, the phase is about 1.0067.
        var phase = frame is null ? 0.0 : double.Lerp(frame.PreviousPhase, frame.Phase, frame.Timing.Alpha(now));
        // pulse stays in [0, 1], so red runs 24-40 and blue runs 36-60.
        var pulse = (float)(0.5 + 0.5 * Math.Sin(phase));
        GraphicsDevice.Clear(new Color(24 + (int)(16 * pulse), 20, 36 + (int)(24 * pulse)));

        // --screenshot saves the window once and ends the run (GameOptions refuses it with --check-effects).
        if (options.Screenshot is { } path && ++framesShown == ScreenshotAfterFrames)
        {
            ExitCode = Screenshots.Save(GraphicsDevice, path) ? 0 : 1;
            RequestExit();
        }
    }

    private sealed class Simulation : ISimulation<GameFrame>
    {
        private readonly IGameHost game;
        private const double RadiansPerSecond = 0.8;
        private double previousPhase;
        private double phase;

        public Simulation(IGameHost game) => this.game = game;

        public void Tick(double dt)
        {
            var input = game.Input.Value;
            // Escape only counts while the window is active.
            if (input.IsActive && input.Keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape))
            {
                game.RequestExit();
            }

            // The old phase is kept so the renderer can interpolate across the last tick.
            previousPhase = phase;
            phase += RadiansPerSecond * dt;
        }

        public void WriteFrame(GameFrame frame, FrameTiming timing)
        {
            frame.Timing = timing;
            frame.Phase = phase;
            frame.PreviousPhase = previousPhase;
        }
    }
}

/// <summary>The snapshot handed from the simulation thread to the renderer.</summary>
public sealed class GameFrame
{
    public FrameTiming Timing { get; set; }

    public double Phase { get; set; }

    public double PreviousPhase { get; set; }
}
