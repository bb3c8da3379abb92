// A stand-in for FNA (the XNA 4.0 framework): the game's choice of screen mode, and its device.
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework;

/// <summary>
/// Holds the screen mode a game prefers (back buffer size, fullscreen, vertical sync), makes the
/// game's <see cref="GraphicsDevice"/> in that mode when the game starts running, and applies a
/// changed mode to the window and device while it runs.
/// </summary>
public class GraphicsDeviceManager : IDisposable
{
    private readonly Game game;

    /// <summary>The manager of <paramref name="game"/>: the one whose device the game uses.</summary>
    /// <exception cref="ArgumentException">The game has a manager already.</exception>
    public GraphicsDeviceManager(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);
        if (game.GraphicsManager is not null)
        {
            throw new ArgumentException("the game already has a graphics device manager", nameof(game));
        }

        this.game = game;
        game.GraphicsManager = this;
    }

    /// <summary>The device, once the game has started running; null before.</summary>
    public GraphicsDevice GraphicsDevice { get; private set; }

    /// <summary>The back buffer's width wanted, which is also the window's; 800 by default, as in XNA.</summary>
    public int PreferredBackBufferWidth { get; set; } = 800;

    /// <summary>The back buffer's height wanted, which is also the window's; 480 by default, as in XNA.</summary>
    public int PreferredBackBufferHeight { get; set; } = 480;

    /// <summary>Whether the window fills the screen.</summary>
    public bool IsFullScreen { get; set; }

    /// <summary>Whether presenting waits for the display's refresh (on by default), which paces a game
    /// that is not on a fixed step to the display's rate.</summary>
    public bool SynchronizeWithVerticalRetrace { get; set; } = true;

    /// <summary>
    /// Applies the preferred mode now: the window takes the new size and fullscreen state and the
    /// device's back buffer the new size. Before the device exists the mode waits for its creation.
    /// </summary>
    public void ApplyChanges()
    {
        if (GraphicsDevice is null)
        {
            return;
        }

        game.Window.Resize(PreferredBackBufferWidth, PreferredBackBufferHeight, IsFullScreen);
        GraphicsDevice.Reset(Presentation());
    }

    /// <summary>Frees the device.</summary>
    public void Dispose()
    {
        GraphicsDevice?.Dispose();
        GraphicsDevice = null;
    }

    /// <summary>Opens the game's window in the preferred mode and makes the device that draws into it.</summary>
    internal void CreateDevice()
    {
        if (GraphicsDevice is not null)
        {
            return;
        }

        game.Window.Open(PreferredBackBufferWidth, PreferredBackBufferHeight, IsFullScreen);
        GraphicsDevice = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, Presentation());
    }

    /// <summary>The preferred mode as the device's presentation parameters.</summary>
    private PresentationParameters Presentation() => new()
    {
        BackBufferWidth = PreferredBackBufferWidth,
        BackBufferHeight = PreferredBackBufferHeight,
    };
}
