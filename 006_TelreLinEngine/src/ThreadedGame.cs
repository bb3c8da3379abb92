using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine;

/// <summary>
/// The game host every game of the Game folder derives from: its simulation
/// ticks on a thread of its own at a fixed rate, while the game thread reads
/// the devices, runs the GPU work other threads queue, and renders the newest
/// frame the simulation handed over as often as the display allows.
/// </summary>
/// <remarks>
/// The two threads share only <see cref="Input"/> (game thread to simulation)
/// and the frames of a <see cref="FrameExchange{T}"/> (simulation to game
/// thread), so neither waits for the other. A frame carries the timing of the
/// tick it was written after, which <see cref="Render"/> uses to interpolate
/// between ticks.
/// </remarks>
/// <typeparam name="TFrame">The snapshot the simulation writes and the renderer draws.</typeparam>
public abstract class ThreadedGame<TFrame> : Microsoft.Xna.Framework.Game, IGameHost where TFrame : class
{
    /// <summary>
    /// How long a frame may spend on queued GPU work before drawing; the rest waits for the next frame.
    /// </summary>
    private static readonly TimeSpan GpuBudget = TimeSpan.FromMilliseconds(8);

    /// <summary>
    /// How long closing waits for the simulation thread to finish its tick; it is a background
    /// thread, so one that does not end in time does not keep the process alive.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    private readonly Func<TFrame> createFrame;
    private readonly double updatesPerSecond;
    private LogicLoop<TFrame>? loop;

    /// <summary>
    /// Set from any thread by <see cref="RequestExit"/> and acted on by the game thread.
    /// </summary>
    private volatile bool exitRequested;

    /// <summary>
    /// A game whose simulation ticks <paramref name="updatesPerSecond"/> times a
    /// second and hands over frames made by <paramref name="createFrame"/>
    /// (called three times, up front, when the simulation starts).
    /// </summary>
    protected ThreadedGame(Func<TFrame> createFrame, double updatesPerSecond = 60)
    {
        ArgumentNullException.ThrowIfNull(createFrame);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(updatesPerSecond);
        this.createFrame = createFrame;
        this.updatesPerSecond = updatesPerSecond;
        Graphics = new GraphicsDeviceManager(this);
        // The simulation keeps its own rate, so the game thread draws whenever it can and
        // interpolates; a fixed step here would only hold frames back.
        IsFixedTimeStep = false;
    }

    /// <summary>
    /// The device manager, for the window's size, fullscreen and vertical sync.
    /// </summary>
    protected GraphicsDeviceManager Graphics { get; }

    /// <summary>
    /// The newest reading of keyboard, mouse and pad, written once per update on the game thread.
    /// </summary>
    public LatestValue<InputState> Input { get; } = new(default);

    /// <summary>
    /// Work for the graphics device that other threads (loaders, the simulation)
    /// queue; it runs on the game thread before each frame is drawn.
    /// </summary>
    public RenderQueue<GraphicsDevice> GpuWork { get; } = new();

    /// <summary>
    /// Asks the game to close. Safe from any thread; the game thread exits at its next update.
    /// </summary>
    public void RequestExit() => exitRequested = true;

    /// <summary>
    /// Makes the simulation. Called once, on the game thread, after the
    /// constructor and <see cref="Microsoft.Xna.Framework.Game.LoadContent"/> have run.
    /// </summary>
    protected abstract ISimulation<TFrame> CreateSimulation();

    /// <summary>
    /// Draws <paramref name="frame"/>, the newest the simulation handed over (null
    /// before the first), at <paramref name="now"/> on the clock its timing is on.
    /// </summary>
    protected abstract void Render(TFrame? frame, TimeSpan now);

    /// <summary>
    /// Loads the content, then starts the simulation on its thread.
    /// </summary>
    protected override void Initialize()
    {
        // base.Initialize runs LoadContent, so the simulation starts once the game's content is there.
        base.Initialize();
        loop = new LogicLoop<TFrame>(CreateSimulation(), createFrame, updatesPerSecond);
        loop.Start();
    }

    /// <summary>
    /// Reads the devices for the simulation, and closes the game when it was asked to
    /// or when the simulation thread failed (its error is thrown here).
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        if (exitRequested)
        {
            Exit();
        }

        // The window's client area is sized to the back buffer, so the back buffer's size is the
        // window's that the mouse position counts in.
        var screen = GraphicsDevice.PresentationParameters;
        Input.Value = new InputState(
            IsActive,
            Keyboard.GetState(),
            Mouse.GetState(),
            GamePad.GetState(PlayerIndex.One),
            new Point(screen.BackBufferWidth, screen.BackBufferHeight));
        // A simulation that threw has stopped ticking; going on would show a frozen game.
        loop?.ThrowIfFaulted();
        base.Update(gameTime);
    }

    /// <summary>
    /// Runs the queued GPU work, then renders the newest frame.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        GpuWork.RunPending(GraphicsDevice, timeBudget: GpuBudget);
        // The frame acquired stays the renderer's until the next Acquire, however many the
        // simulation publishes meanwhile.
        Render(loop?.Frames.Acquire(), loop?.Now ?? TimeSpan.Zero);
        base.Draw(gameTime);
    }

    /// <summary>
    /// Stops the simulation when the game ends.
    /// </summary>
    protected override void OnExiting(object sender, EventArgs args)
    {
        base.OnExiting(sender, args);
        StopSimulation();
    }

    /// <summary>
    /// Stops the simulation (if still running) and releases the game.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopSimulation();
        }

        base.Dispose(disposing);
    }

    private void StopSimulation()
    {
        // Closed first: a simulation or loader waiting on GPU work gets a cancelled task instead
        // of waiting for a game thread that will not run it.
        GpuWork.Close();
        loop?.Stop(StopWait);
    }
}
