/*
 * Runs one level on the threaded game host. The constructor keeps the loader, the level's play and
 * an optional screenshot path. `CreateSimulation` hands the play to a `PlaySimulation`, and
 * `LoadContent` builds the `PlayView` that `Render` draws each frame with. In screenshot mode,
 * `Render` saves the picture once enough frames have shown and exits, setting `ExitCode`.
 * `FindLevel` turns a player's name into a level path.
 */
using System.Linq;
using TelreLin.Content;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Threading;

namespace TelreLin.Game.Play;

/// <summary>
/// Plays one parsed level: builds its world and scripts, then the simulation and the
/// view. A rendering driver, <c>--play &lt;level&gt;</c>.
/// </summary>
public sealed class PlayGame : ThreadedGame<PlayFrame>
{
    /// <summary>
    /// Counts only frames where the view is showing and its effects are ready, not frames since
    /// start.
    /// </summary>
    private const int ScreenshotAfterFrames = 30;
    private readonly ContentLoader loader;
    private readonly LevelPlay play;
    private readonly string levelName;
    private readonly string? screenshot;
    private PlayView? view;
    private int framesShown;
    private string title = "";

    /// <summary>Plays <paramref name="play"/>, which <paramref name="loader"/> made.</summary>
    public PlayGame(ContentLoader loader, LevelPlay play, string levelName, string? screenshot = null)
        : base(() => new PlayFrame(), 60)
    {
        this.loader = loader ?? throw new ArgumentNullException(nameof(loader));
        this.play = play ?? throw new ArgumentNullException(nameof(play));
        this.levelName = levelName ?? throw new ArgumentNullException(nameof(levelName));
        this.screenshot = screenshot;
        Window.Title = "TelreLin";
        IsMouseVisible = true;
    }

    /// <summary>What <c>--screenshot</c> resolves to: <c>0</c> when it was saved.</summary>
    public int ExitCode { get; private set; }

    /// <summary>The level file behind a name the player gave: a full name, or a token.</summary>
    public static string? FindLevel(ContentFileSystem files, string name)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(name);
        // Matching runs three passes in order: the exact path, the path plus ".lvl", then the bare
        // file name. The first hit in listing order wins, and case is ignored throughout.
        string wanted = ContentFileSystem.Normalize(name);
        var levels = files.ListFiles("Levels", recursive: true)
            .Where(p => p.EndsWith(".lvl", StringComparison.OrdinalIgnoreCase)).ToList();
        return levels.FirstOrDefault(p => p.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            ?? levels.FirstOrDefault(p => p.Equals(wanted + ".lvl", StringComparison.OrdinalIgnoreCase))
            ?? levels.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(
                    Path.GetFileNameWithoutExtension(wanted), StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    protected override ISimulation<PlayFrame> CreateSimulation() => new PlaySimulation(this, play);

    /// <inheritdoc />
    protected override void LoadContent()
    {
        base.LoadContent();
        // The view needs `GraphicsDevice`, so it is built here rather than in the constructor.
        view = new PlayView(GraphicsDevice, loader, GpuWork);
        view.Begin(play.Channel, 1);
    }

    /// <inheritdoc />
    protected override void UnloadContent()
    {
        view?.Dispose();
        base.UnloadContent();
    }

    /// <inheritdoc />
    protected override void Render(PlayFrame frame, TimeSpan now)
    {
        // Until the view exists or a frame arrives, only the sky colour is drawn.
        if (frame is null || view is null)
        {
            GraphicsDevice.Clear(PlayView.Sky);
            return;
        }

        view.Render(GraphicsDevice, frame, now, screenshot is not null);
        // In screenshot mode, a failed view ends the run with exit code 1 instead of waiting for
        // frames.
        if (view.Failure is not null && screenshot is not null)
        {
            ExitCode = 1;
            RequestExit();
        }
        string stopped = frame.Error is null ? "" : " - stopped: " + frame.Error;
        SetTitle($"TelreLin - {levelName}"
            + (frame.SceneName is null ? "" : " / " + frame.SceneName)
            + (!view.IsShowing ? " (loading)" : $", {view.Batches} batches, {frame.Models.Count} models, {view.Effects} effects")
            + stopped);
        // The counter only moves when the earlier conditions hold. Testing with == means the save
        // happens once, at the 30th such frame.
        if (screenshot is not null && view.IsShowing && view.EffectsReady && ++framesShown == ScreenshotAfterFrames)
        {
            // Exit code 0 requires both a saved file and no script error.
            ExitCode = Screenshots.Save(GraphicsDevice, screenshot) && frame.Error is null ? 0 : 1;
            Console.WriteLine(title + "; saved " + screenshot);
            RequestExit();
        }
    }

    private void SetTitle(string text)
    {
        // Skips the window call when the text is unchanged, which is most frames.
        if (text != title)
        {
            title = text;
            Window.Title = text;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // This object owns `play` and disposes it only on an explicit dispose.
        if (disposing)
        {
            play.Dispose();
        }
    }
}
