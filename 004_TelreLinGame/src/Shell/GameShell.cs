using System.Reflection;
using TelreLin.Content;
using TelreLin.Content.Localization;
using TelreLin.Content.Xnb;
using TelreLin.Engine;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Text;
using TelreLin.Engine.Threading;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
using TelreLin.Game.Play;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SDL3;

namespace TelreLin.Game.Shell;

/// <summary>
/// The long-running game: the title screen, the menus, and a level at a time, drawn
/// from the frames its simulation hands over. A level is drawn by a <see cref="PlayView"/>.
/// </summary>
public sealed class GameShell : ThreadedGame<ShellFrame>
{
    private readonly ShellContent content;
    private readonly string screenshot;
    private readonly IReadOnlyList<Point> resolutions;
    private readonly ShellSignals signals = new();
    private readonly HashSet<string> failed = [];
    private ShellSimulation simulation;
    private PlayView view;
    private MenuPass pass;
    private Task<MenuPass> passLoading;
    private BookPass book;
    private Task<BookPass> bookLoading;
    private Texture2D shot;
    private string passLanguage;
    private int levelShown;
    private ScreenMode applied;
    private int framesShown;
    private bool deviceMade;

    /// <summary>The window's size when the settings give none and it is not fullscreen.</summary>
    public const int DefaultWidth = 1280;
    public const int DefaultHeight = 720;
    /// <summary>Frames drawn with a menu before the screenshot is taken.</summary>
    public const int ScreenshotAfterFrames = 60;

    /// <summary>
    /// Plays from <paramref name="content"/> — and, when <paramref name="screenshot"/> is
    /// given, saves the screen there after a moment and ends.
    /// </summary>
    public GameShell(ShellContent content, string screenshot = null)
        : base(() => new ShellFrame(), 60)
    {
        // A shell cannot run without its content, so a missing one fails here rather than on the
        // first frame.
        this.content = content ?? throw new ArgumentNullException(nameof(content));
        this.screenshot = screenshot;
        Window.Title = "TelreLin " + Version;
        IsMouseVisible = true;
        // Read once from the adapter, so the offered sizes do not follow a monitor change made
        // while the game runs.
        resolutions = Resolutions(GraphicsAdapter.DefaultAdapter.SupportedDisplayModes.Select(
            mode => new Point(mode.Width, mode.Height)));
        GameSettings settings = content.Settings;
        (int width, int height) = SetScreen(new ScreenMode(settings.Width, settings.Height, settings.Fullscreen, settings.VSync));
        applied = new ScreenMode(width, height, settings.Fullscreen, settings.VSync);
    }

    /// <summary>The version behind the title: the informational one, without its build metadata.</summary>
    public static string Version
        => typeof(GameShell).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
               .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
               .Split('+')[0] ?? "";

    /// <summary>Zero when the game ended by closing the window; one when a screenshot could not be
    /// written or the menu could not be loaded.</summary>
    public int ExitCode { get; private set; }

    /// <summary>The resolutions worth offering: each at least 800 by 600, without repeats, ordered.</summary>
    public static IReadOnlyList<Point> Resolutions(IEnumerable<Point> modes)
    {
        // Keeps modes of at least 800 by 600, drops repeats and orders by width, then height; e.g.
        // (1920,1080), (1280,720), (1280,720), (640,480) gives (1280,720), (1920,1080).
        ArgumentNullException.ThrowIfNull(modes);
        List<Point> list = [];
        list.AddRange(modes.Where(m => m.X >= 800 && m.Y >= 600).Distinct()
            .OrderBy(m => m.X).ThenBy(m => m.Y));
        return list.AsReadOnly();
    }

    /// <summary>
    /// The simulation starts from the back-buffer size the constructor set, so it must be created
    /// after SetScreen has run.
    /// </summary>
    protected override ISimulation<ShellFrame> CreateSimulation()
        => simulation = new ShellSimulation(this, content, signals, resolutions,
            new Point(Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight));

    protected override void OnExiting(object sender, EventArgs args)
    {
        base.OnExiting(sender, args);
        // The simulation may never have been created, hence the null check.
        simulation?.Close();
    }

    protected override void LoadContent()
    {
        base.LoadContent();
        // From here on SetScreen applies its changes at once instead of leaving them for device
        // creation.
        deviceMade = true;
        view = new PlayView(GraphicsDevice, content.Loader, GpuWork);
        // Copied to locals so the task reads these values as they are now and never touches the
        // shell's fields off this thread.
        ShaderLibrary shaders = view.Shaders; ContentLoader loader = content.Loader; RenderQueue<GraphicsDevice> gpu = GpuWork;
        bookLoading = Task.Run(() => BookPass.Load(shaders, gpu, loader)); // its shaders; no GraphicsDevice
    }

    protected override void UnloadContent()
    {
        view?.Dispose();
        pass?.Dispose();
        book?.Dispose();
        shot?.Dispose();
        // A book task that finished but was never taken up still owns its pass; the reference
        // check keeps the one in use from being disposed twice.
        if (bookLoading is { IsCompletedSuccessfully: true } loadedBook && !ReferenceEquals(loadedBook.Result, book))
            loadedBook.Result.Dispose(); // it finished after the book was last taken up
        // Pass() clears passLoading when it takes the result, so a finished task still held here
        // was never assigned to pass.
        if (passLoading is { IsCompletedSuccessfully: true } loaded)
            loaded.Result.Dispose(); // it finished after the menu was last taken up
        base.UnloadContent();
    }

    protected override void Render(ShellFrame frame, TimeSpan now)
    {
        // Until the first frame arrives and LoadContent has made the view, only a black screen can
        // be drawn.
        if (frame == null || view == null) { GraphicsDevice.Clear(Color.Black); return; }
        // Reapplied only when the frame's mode differs, so the device is not reset on every frame.
        if (frame.Screen is { } screen && screen != applied) { applied = screen; SetScreen(applied); }
        // Returns the menu last loaded, or null, while a pass for another language may still be
        // loading.
        MenuPass drawn = Pass(frame.Language);
        if (drawn != null) drawn.Shot = shot; // what the help screen shows as its background
        view.Language = frame.Language;
        Follow(frame);
        int width = GraphicsDevice.PresentationParameters.BackBufferWidth;
        int height = GraphicsDevice.PresentationParameters.BackBufferHeight;
        BookPass drawnBook = Book();
        // The book is drawn only once both the book and the menu have loaded; otherwise the title
        // screen falls through to the flat menu below.
        if (frame.Mode == ShellMode.Menu && frame.Menu.Book.Shown && frame.Menu.ShowsPage && drawnBook != null && drawn != null)
        {
            // The book, with the menu's atlas as its page.
            drawnBook.Draw(GraphicsDevice, frame.Menu.Book, drawn.DrawAtlas(GraphicsDevice, frame.Menu), width, height);
            drawn.DrawScreen(GraphicsDevice, frame.Menu, width, height); // its carried-over chrome, over the page
        }
        else if (frame.Mode == ShellMode.Menu || frame.Level == 0)
        {
            GraphicsDevice.Clear(Color.Black);
            drawn?.Draw(GraphicsDevice, frame.Menu, width, height, clear: true);
        }
        else
        {
            view.Render(GraphicsDevice, frame.Play, now, false);
            // A view that failed also counts as shown, so a simulation waiting on signals.Shown is
            // not left waiting forever.
            if (frame.Level != levelShown && (view is { IsShowing: true, EffectsReady: true } || view.Failure != null))
            {
                // On the frame the level could first be drawn, or the frame it could not.
                levelShown = frame.Level; signals.Shown = frame.Level;
            }
            // During loading the menu clears the screen, so the loading screen hides the level
            // behind it.
            drawn?.Draw(GraphicsDevice, frame.Menu, width, height, frame.Mode == ShellMode.Loading);
            // Once for a level that is shown, when the frame asks for it.
            if (frame.CaptureShot && frame.Level == levelShown && signals.Captured != frame.Level)
            {
                Capture(width, height); signals.Captured = frame.Level;
            }
        }
        // Only frames drawn with a menu count; the equality fires once, at exactly the 60th.
        if (screenshot != null && drawn != null && ++framesShown == ScreenshotAfterFrames)
        {
            ExitCode = Screenshots.Save(GraphicsDevice, screenshot) ? 0 : 1;
            RequestExit();
        }
    }

    private BookPass Book()
    {
        // A finished task is taken up once; on failure book stays null and the title screen draws
        // the page flat.
        if (bookLoading is { IsCompleted: true } task)
        {
            bookLoading = null;
            if (task.IsCompletedSuccessfully) { book = task.Result; signals.Book = true; }
            else Console.Error.WriteLine("TelreLin: the Tome's book is not drawn ("
                                         + task.Exception?.GetBaseException().Message + "); the page lies flat");
        }
        return book;
    }

    private void Capture(int width, int height)
    {
        // The array must hold exactly the back buffer's pixels for GetBackBufferData to accept it.
        var pixels = new Color[width * height];
        GraphicsDevice.GetBackBufferData(pixels);
        var picture = new Texture2D(GraphicsDevice, width, height);
        picture.SetData(pixels);
        // The old picture is disposed only after the new one exists; Render hands the new one to
        // the menu on the next frame.
        shot?.Dispose();
        shot = picture;
    }

    /// <summary>Points the view at the frame's level when it changed: its effect channel, else none.</summary>
    private void Follow(ShellFrame frame)
    {
        // Nothing changes while the view already shows the frame's level.
        if (frame.Level == view.Level)
            return;
        if (frame.Level != 0)
        {
            EffectChannel channel = frame.Channel;
            // A level without an effect channel ends the view just as level zero does.
            if (channel != null) { view.Begin(channel, frame.Level); return; }
        }
        view.End();
    }

    private MenuPass Pass(string language)
    {
        if (passLoading is { IsCompleted: true } task)
        {
            passLoading = null;
            // The old pass is disposed only once its replacement is ready, so the menu keeps
            // drawing during a language switch.
            if (task.IsCompletedSuccessfully) { pass?.Dispose(); pass = task.Result; }
            else
            {
                // A language that failed is never tried again, and English is tried once as the
                // fallback.
                failed.Add(passLanguage);
                Console.Error.WriteLine($"TelreLin: the menu did not load in {passLanguage}: {task.Exception?.GetBaseException().Message}");
                // When English has failed too but an earlier menu exists, that menu goes on being
                // drawn.
                if (!failed.Contains("eng"))
                    StartPass("eng");
                else if (pass == null)
                {
                    SDL.SDL_ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, "TelreLin",
                        "The menu could not be loaded from the game's files; the log says why.", Window.Handle);
                    ExitCode = 1;
                    RequestExit();
                }
            }
        }
        // Only one load runs at a time; a language chosen meanwhile is started after it finishes.
        // passLanguage begins as null, so the first call always starts one.
        if (passLoading == null && language != passLanguage && !failed.Contains(language))
            StartPass(language); // the language chosen, or the first one asked for
        return pass;
    }

    private void StartPass(string language)
    {
        // Set before the task starts so that a failure is blamed on the language that was asked
        // for.
        passLanguage = language;
        ShaderLibrary shaders = view.Shaders; ContentLoader loader = content.Loader; RenderQueue<GraphicsDevice> gpu = GpuWork;
        passLoading = Task.Run(() => MenuPass.Load(shaders, gpu, loader, language));
    }

    /// <summary>Sizes the window to the mode: its width and height when both are given, else the
    /// desktop's when fullscreen, else the default; applies it once the device exists, and
    /// returns the size used.</summary>
    private (int Width, int Height) SetScreen(ScreenMode screen)
    {
        // Both width and height must be given to be used; e.g. (null, 1080) windowed gives 1280 by
        // 720.
        DisplayMode current = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        (int width, int height) = (screen.Width, screen.Height) switch
        {
            (int w, int h) => (w, h),
            _ when screen.Fullscreen => (current.Width, current.Height),
            _ => (DefaultWidth, DefaultHeight)
        };
        Graphics.PreferredBackBufferWidth = width;
        Graphics.PreferredBackBufferHeight = height;
        Graphics.IsFullScreen = screen.Fullscreen;
        Graphics.SynchronizeWithVerticalRetrace = screen.VSync;
        // Before the device exists, the preferred values take effect when it is created.
        if (deviceMade)
            Graphics.ApplyChanges();
        return (width, height);
    }
}

/// <summary>What a level's ending shows: after a delay its words fade in and out, its music
/// is cued once, and the screen darkens before the next screen.</summary>
public sealed class LevelEnding
{
    /// <summary>The delay of a defeat before the game over shows.</summary>
    public const float DeathDelay = 3f;
    /// <summary>The words fade in over this many seconds.</summary>
    public const float FadeIn = 1f;
    /// <summary>The words stand for this long before they fade out.</summary>
    public const float Hold = 2f;
    /// <summary>The ending lasts at least this long after its delay.</summary>
    public const float Over = 3f;
    /// <summary>A failed level is covered over this long.</summary>
    public const float ContinuedFade = 8f;

    /// <summary>
    /// Counts down through the delay and then below zero, so -timer is the number of seconds since
    /// the delay ended.
    /// </summary>
    private float timer;
    private bool cued;

    public LevelEnding(EndGameCondition outcome, float delay = 0f, bool phony = false)
    {
        // A negative delay counts as none.
        timer = Math.Max(0f, delay);
        Outcome = outcome;
        Phony = phony;
    }

    public EndGameCondition Outcome { get; }

    /// <summary>Whether the ending leads to no next screen.</summary>
    public bool Phony { get; }

    /// <summary>The key of the words over the outcome, or null when it has none.</summary>
    public string Word => Outcome switch
    {
        EndGameCondition.Victory => "#add_game_victory",
        EndGameCondition.LevelCompleted => "#add_game_level_complete",
        EndGameCondition.Defeated => "#add_game_defeated",
        _ => null
    };

    /// <summary>The music an outcome cues: the fanfare for a victory or a completed level, the
    /// defeat's for a defeat, else none.</summary>
    public string Music => Outcome switch
    {
        EndGameCondition.Victory or EndGameCondition.LevelCompleted => "music_fanfare",
        EndGameCondition.Defeated => "music_defeat",
        _ => null
    };

    /// <summary>The screen the ending leaves for: none for a phony ending, a restart for a
    /// defeat, else the next chapter.</summary>
    public EndingNext Next => Phony ? EndingNext.None : Outcome switch
    {
        EndGameCondition.Defeated => EndingNext.Restart,
        _ => EndingNext.NextChapter
    };

    /// <summary>Whether the delay before the words show still runs.</summary>
    public bool Waiting => timer > 0f;

    /// <summary>How opaque the words stand.</summary>
    public float WordAlpha { get; private set; }

    /// <summary>Whether the ending leaves for the end page, over which the screen does not darken.</summary>
    public bool ToEndPage { get; init; }

    /// <summary>How dark the screen has grown: zero until the words have stood their time, then
    /// to one; a failed level darkens over <see cref="ContinuedFade"/>.</summary>
    public float Cover => Next is EndingNext.Restart or EndingNext.None || (ToEndPage && Next == EndingNext.NextChapter && Outcome != EndGameCondition.LevelFailed)
        ? 0f
        : Outcome == EndGameCondition.LevelFailed ? Math.Clamp(-timer / ContinuedFade, 0f, 1f)
        : Math.Clamp(-timer - Hold, 0f, 1f);

    /// <summary>Whether the ending's time has run out and its words have left the screen.</summary>
    public bool IsOver => Outcome == EndGameCondition.LevelFailed ? -timer >= ContinuedFade : -timer >= Over && WordAlpha <= 0f;

    /// <summary>Moves the ending on by <paramref name="dt"/> seconds: the words rise and fall.
    /// Returns the music to start, once, or null.</summary>
    public string Step(float dt)
    {
        // A negative dt is ignored, so time never runs backwards.
        timer -= Math.Max(0f, dt);
        if (timer > 0f) return null;
        if (Word != null)
            WordAlpha = -timer < Hold ? Math.Min(1f, WordAlpha + dt / FadeIn) : Math.Max(0f, WordAlpha - dt);
        // Music is returned only on the first step after the delay, even when there is none to
        // cue.
        if (cued) return null;
        cued = true;
        return Music;
    }
}

/// <summary>The words and pictures of the loading screen: the backdrop, the chapter's name and
/// title, the wait with its dots, and a tip or a narration.</summary>
public static class LoadingScreen
{
    /// <summary>The loading-screen tips: the keys #tip01 .. #tip22.</summary>
    public const int Tips = 22;

    /// <summary>The width the tip's text wraps at.</summary>
    public const int TipWidth = 700;

    /// <summary>The fonts of the tip, of the chapter's name and title, and of the wait.</summary>
    public const string TipFont = "Maiandra14", TitleFont = "MenuTitle", WordFont = "Maiandra18";

    /// <summary>The backdrop's clip.</summary>
    public static readonly Rectangle Backdrop = new(0, 0, 1024, 1024);

    /// <summary>The key of a tip: "#tip" and its number in two digits, kept within the tips there are.</summary>
    public static string TipKey(int tip) => "#tip" + Math.Clamp(tip, 1, Tips).ToString("D2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Adds the loading screen's backdrop and words to the picture: the chapter's name
    /// and title near the top, the wait's dots, and the narration, else the tip, at the bottom.</summary>
    public static void Write(MenuPicture picture, StringTable strings, int chapter, int tip, double seconds, Point screen,
                             float alpha = 1f, string narration = null)
    {
        // Both are needed for every line below; a null narration is allowed and falls back to a
        // tip.
        ArgumentNullException.ThrowIfNull(picture); ArgumentNullException.ThrowIfNull(strings);
        // The backdrop, square, centred across the screen's height.
        (int width, int height) = (screen.X, screen.Y);
        // Alpha is clamped to 0..1 so a fade that overshoots cannot overflow the tint.
        var tint = new Vector4(1f, 1f, 1f, Math.Clamp(alpha, 0f, 1f));
        // On 1280 by 720 the 720-pixel square starts at x 280; a screen taller than it is wide
        // gives a negative x.
        picture.ScreenSprites.Add(new MenuSprite(MenuAtlas.ScreenCenter, Backdrop,
            new Vector2((width - height) / 2f, 0f), new Vector2(height, height), tint, 1f, false));
        // The chapter's name and, beneath it, its title, scaled to a 720-pixel-high screen.
        float scale = Math.Max(height, 1) / 720f;
        // The name sits a quarter of the way down and the title 60 scaled pixels below it; e.g. at
        // 1080 high the scale is 1.5, so the gap is 90 pixels.
        picture.ScreenTexts.Add(new MenuText(TitleFont, strings.Get(Chapters.NameKey(chapter)), new Vector2(width / 2f, height * 0.25f), TextAlignment.Center, tint, scale));
        picture.ScreenTexts.Add(new MenuText(TitleFont, strings.Get(Chapters.TitleKey(chapter)),
            new Vector2(width / 2f, height * 0.25f + 60f * scale), TextAlignment.Center, tint, 0.8f * scale));
        // The wait's dots: none to three, one more each half second.
        string dots = new string('.', (int)(Math.Max(0, seconds) / 0.5) % 4);
        // One dot per half second, cycling: 1.7 s gives three dots, 2.1 s gives none.
        picture.ScreenTexts.Add(new MenuText(WordFont, strings.Get("#network_23") + dots, new Vector2(width / 2f, height * 0.6f),
            TextAlignment.Center, tint, scale));
        // At the bottom, wrapped.
        picture.ScreenTexts.Add(new MenuText(TipFont, narration != null ? strings.Get(narration) : strings.Get("#tip") + strings.Get(TipKey(tip)),
            new Vector2(width / 2f, height - 72f * scale), TextAlignment.Center, tint, scale, TipWidth));
    }
}
