// A stand-in for FNA (the XNA 4.0 framework): the game loop, in an SDL3 window.
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SDL3;

namespace Microsoft.Xna.Framework;

/// <summary>
/// A game: <see cref="Run"/> opens an SDL3 window with a graphics device, calls
/// <see cref="Initialize"/> (which calls <see cref="LoadContent"/>), then loops, pumping SDL's events
/// into <see cref="Keyboard"/>, <see cref="Mouse"/> and <see cref="GamePad"/> and calling
/// <see cref="Update"/> and <see cref="Draw"/> on a fixed or variable step, until <see cref="Exit"/>
/// is called or the window is closed; then <see cref="OnExiting"/> and <see cref="UnloadContent"/>
/// run and <see cref="Run"/> returns. Subclasses override the hooks, as in XNA.
/// </summary>
public class Game : IDisposable
{
    /// <summary>The longest time one tick catches up on, as XNA's; a longer stall (a breakpoint, a
    /// slow load) is dropped rather than run as a burst of updates.</summary>
    private static readonly TimeSpan MaxElapsedTime = TimeSpan.FromMilliseconds(500);

    private readonly Stopwatch clock = new();
    private readonly GameTime gameTime = new();
    private TimeSpan previousTicks;
    private TimeSpan accumulated;
    // Set from any thread by Exit; read by the loop on the game's thread.
    private volatile bool exitRequested;
    private bool running;
    private bool disposed;
    private bool videoStarted;
    private bool gamepadStarted;
    private bool mouseVisible;

    /// <summary>A game whose window is captioned with the program's name until <see cref="GameWindow.Title"/> is set.</summary>
    public Game()
    {
        Window = new GameWindow(Assembly.GetEntryAssembly()?.GetName().Name ?? "Game");
        // As FNA does, SDL's video starts with the game, so that the display's real modes are known
        // to the constructors that follow; without a display this waits for Run to say so.
        if (SDL.SDL_InitSubSystem(SDL.SDL_InitFlags.SDL_INIT_VIDEO))
        {
            videoStarted = true;
            SdlDisplay.TellAdapter();
        }
    }

    /// <summary>The game's window (open while <see cref="Run"/> runs).</summary>
    public GameWindow Window { get; }

    /// <summary>The graphics device, made by the game's <see cref="GraphicsDeviceManager"/> when <see cref="Run"/> starts; null before.</summary>
    public GraphicsDevice GraphicsDevice => GraphicsManager?.GraphicsDevice;

    /// <summary>Whether the mouse cursor shows over the window (hidden by default, as in XNA).</summary>
    public bool IsMouseVisible
    {
        get => mouseVisible;
        set
        {
            mouseVisible = value;
            if (Window.Handle != IntPtr.Zero)
            {
                ShowCursor();
            }
        }
    }

    /// <summary>Whether <see cref="Update"/> runs in steps of exactly <see cref="TargetElapsedTime"/>
    /// (true, the default) or once per frame over the time that passed.</summary>
    public bool IsFixedTimeStep { get; set; } = true;

    /// <summary>The length of a fixed step; 1/60 s by default.</summary>
    public TimeSpan TargetElapsedTime { get; set; } = TimeSpan.FromTicks(166667);

    /// <summary>How long the loop sleeps each tick while the window does not have the focus.</summary>
    public TimeSpan InactiveSleepTime { get; set; } = TimeSpan.FromMilliseconds(20);

    /// <summary>Whether the window has the keyboard focus.</summary>
    public bool IsActive { get; private set; }

    /// <summary>The manager that makes the device; a game that makes none gets one with XNA's defaults when it runs.</summary>
    internal GraphicsDeviceManager GraphicsManager { get; set; }

    /// <summary>
    /// Runs the game on this thread until it exits: opens the window, makes the device, initializes,
    /// loops, and returns once the window was closed or <see cref="Exit"/> was called.
    /// </summary>
    /// <exception cref="InvalidOperationException">There is no display (SDL cannot start its video
    /// subsystem), the window cannot open, or the game is already running.</exception>
    public void Run()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (running)
        {
            throw new InvalidOperationException("the game is already running");
        }

        running = true;
        try
        {
            StartSdl();
            GraphicsManager ??= new GraphicsDeviceManager(this);
            GraphicsManager.CreateDevice();
            ShowCursor();
            IsActive = Window.HasFocus;
            Initialize();

            clock.Restart();
            previousTicks = TimeSpan.Zero;
            accumulated = TimeSpan.Zero;
            while (!exitRequested)
            {
                PumpEvents();
                if (!exitRequested)
                {
                    Tick();
                }
            }

            OnExiting(this, EventArgs.Empty);
            UnloadContent();
        }
        finally
        {
            running = false;
        }
    }

    /// <summary>Asks the loop to end after the current tick; safe from any thread.</summary>
    public void Exit() => exitRequested = true;

    /// <summary>Closes the window and frees the device and SDL.</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Called once after the device exists and before the loop starts; XNA's version loads the content.</summary>
    protected virtual void Initialize()
    {
        if (GraphicsDevice is not null)
        {
            LoadContent();
        }
    }

    /// <summary>Loads the game's resources; called by <see cref="Initialize"/>.</summary>
    protected virtual void LoadContent()
    {
        // The hook for subclasses: the game itself owns no content to load.
    }

    /// <summary>Frees what <see cref="LoadContent"/> loaded; called when the loop ends.</summary>
    protected virtual void UnloadContent()
    {
        // The hook for subclasses: the game itself owns no content to free.
    }

    /// <summary>Advances the game by <see cref="GameTime.ElapsedGameTime"/>.</summary>
    protected virtual void Update(GameTime gameTime)
    {
        // The hook for subclasses: the game itself has no components to update.
    }

    /// <summary>Draws a frame into the back buffer, between <see cref="BeginDraw"/> and <see cref="EndDraw"/>.</summary>
    protected virtual void Draw(GameTime gameTime)
    {
        // The hook for subclasses: the game itself has no components to draw.
    }

    /// <summary>Whether a frame may be drawn now; false skips <see cref="Draw"/> and <see cref="EndDraw"/>.</summary>
    protected virtual bool BeginDraw() => GraphicsDevice is not null && Window.Handle != IntPtr.Zero;

    /// <summary>Shows the drawn frame: the back buffer is presented in the window, on the display's
    /// refresh when <see cref="GraphicsDeviceManager.SynchronizeWithVerticalRetrace"/> asks for it.</summary>
    protected virtual void EndDraw()
    {
        Window.Present(GraphicsDevice);
        if (GraphicsManager.SynchronizeWithVerticalRetrace)
        {
            Window.WaitForRefresh();
        }
    }

    /// <summary>Called when the loop has ended, before <see cref="UnloadContent"/>.</summary>
    protected virtual void OnExiting(object sender, EventArgs args)
    {
        // The hook for subclasses: the game itself has nothing to do as it exits.
    }

    /// <summary>Frees the device, closes the window and stops what SDL started for the game.</summary>
    /// <param name="disposing">true from <see cref="Dispose()"/>; false from a finalizer, which frees nothing managed.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        if (disposing)
        {
            GraphicsManager?.Dispose();
            Window.Close();
            if (gamepadStarted)
            {
                SDL.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_GAMEPAD);
            }

            if (videoStarted)
            {
                SDL.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_VIDEO);
            }
        }
    }

    /// <summary>Starts SDL's video (required) and game pads (optional: without them no pad connects).</summary>
    private void StartSdl()
    {
        if (!videoStarted)
        {
            if (!SDL.SDL_InitSubSystem(SDL.SDL_InitFlags.SDL_INIT_VIDEO))
            {
                throw new InvalidOperationException(
                    $"no display to open the game's window on: SDL could not start its video ({SDL.SDL_GetError()}); " +
                    "run it on a desktop, or under a virtual X server such as Xvfb with DISPLAY set");
            }

            videoStarted = true;
        }

        if (!gamepadStarted)
        {
            gamepadStarted = SDL.SDL_InitSubSystem(SDL.SDL_InitFlags.SDL_INIT_GAMEPAD);
        }
    }

    /// <summary>Shows or hides the cursor as <see cref="IsMouseVisible"/> says.</summary>
    private void ShowCursor()
    {
        if (mouseVisible)
        {
            SDL.SDL_ShowCursor();
        }
        else
        {
            SDL.SDL_HideCursor();
        }
    }

    /// <summary>Empties SDL's event queue: closing the window exits, the focus sets <see cref="IsActive"/>,
    /// and the input events go to the keyboard, mouse (told first how the window scales the back
    /// buffer) and pads.</summary>
    private void PumpEvents()
    {
        if (SDL.SDL_GetWindowSize(Window.Handle, out int width, out int height))
        {
            PresentationParameters screen = GraphicsDevice.PresentationParameters;
            Mouse.SetScale(width, height, screen.BackBufferWidth, screen.BackBufferHeight);
        }

        while (SDL.SDL_PollEvent(out SDL.SDL_Event e))
        {
            switch ((SDL.SDL_EventType)e.type)
            {
                case SDL.SDL_EventType.SDL_EVENT_QUIT:
                case SDL.SDL_EventType.SDL_EVENT_WINDOW_CLOSE_REQUESTED:
                    Exit();
                    break;
                case SDL.SDL_EventType.SDL_EVENT_WINDOW_FOCUS_GAINED:
                    IsActive = true;
                    break;
                case SDL.SDL_EventType.SDL_EVENT_WINDOW_FOCUS_LOST:
                    IsActive = false;
                    break;
                default:
                    Keyboard.Handle(e);
                    Mouse.Handle(e);
                    GamePad.Handle(e);
                    break;
            }
        }
    }

    /// <summary>
    /// One pass of the loop, as XNA's Tick: on a fixed step, waits until a step is due and runs every
    /// step due (catching up at most <see cref="MaxElapsedTime"/>); on a variable step, one update over
    /// the time passed; then draws once.
    /// </summary>
    private void Tick()
    {
        if (!IsActive && InactiveSleepTime > TimeSpan.Zero)
        {
            Thread.Sleep(InactiveSleepTime);
        }

        TimeSpan now = clock.Elapsed;
        accumulated += now - previousTicks;
        previousTicks = now;

        if (IsFixedTimeStep && accumulated < TargetElapsedTime)
        {
            // Not due yet: sleep until it is, and come back through the event pump.
            Thread.Sleep(TargetElapsedTime - accumulated);
            return;
        }

        if (accumulated > MaxElapsedTime)
        {
            accumulated = MaxElapsedTime;
        }

        if (IsFixedTimeStep)
        {
            while (accumulated >= TargetElapsedTime && !exitRequested)
            {
                accumulated -= TargetElapsedTime;
                Update(gameTime);
            }
        }
        else
        {
            accumulated = TimeSpan.Zero;
            Update(gameTime);
        }

        if (!exitRequested && BeginDraw())
        {
            Draw(gameTime);
            EndDraw();
        }
    }
}
