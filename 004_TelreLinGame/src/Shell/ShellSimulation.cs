using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Text;
using TelreLin.Engine.Threading;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
using TelreLin.Game.Play;
using TelreLin.Gameplay.Characters;
namespace TelreLin.Game.Shell;

/// <summary>The shell's simulation half: the menu, the level loading, and the play</summary>
public sealed class ShellSimulation : ISimulation<ShellFrame>, IMenuHost
{
    private readonly IGameHost host;
    private readonly ShellContent content;
    private readonly ShellSignals signals;
    private readonly MenuInputReader reader = new();
    private readonly TomeMenu menu;
    private readonly TomeBook? book;
    private bool bookSeen;
    private readonly Func<Point, Point, Vector2?>? bookPicking;
    private readonly PauseMenu pause;
    private Task<LevelPlay>? loading;
    private LevelPlay? play;
    private PlaySimulation? playing;
    private LevelEnding? ending;
    private double? capturing;
    private bool restarting;
    private float restartSeconds;
    public const float RestartFade = 0.5f;
    private int tip = 1;
    private int level, slot, chapter;
    private bool resume;
    private Narration? narration;
    private string? told;
    public const double NarrationLimit = 30;
    private double loadingSeconds, waitSeconds;
    private ShellMode mode;
    private float shotShown;
    public bool Restarting => restarting;
    private double playSeconds;

    /// <summary>The time a level takes to come up, one that will not come up ends here</summary>
    public const double ShowTimeout = 60;
    private bool waiting;
    private bool started;
    private bool paused;

    /// <summary>Where the last surviving player died, and the ending follows it</summary>
    private bool byDeath;
    private const double CaptureTimeout = 1.0;
    public const string MenuMusic = "music_menu";

    /// <summary>How long a shot lingers after its pane is gone</summary>
    public const float ShotFade = 1.0f;

    /// <summary>The real size the world draws into, which the menus must not be scaled to</summary>
    private Point realScreen;

    /// <summary>The widescreen interface scale the menu is written at</summary>
    public float InterfaceScale => Settings.InterfaceScale(realScreen.Y);

    /// <summary>The size the menu is drawn and the pages lay out its pictures against</summary>
    private Point screen => MenuPicture.Scaled(realScreen, InterfaceScale);
    private StringTable strings;

    public ShellSimulation(IGameHost host, ShellContent content, ShellSignals signals,
        IReadOnlyList<Point> resolutions, Point screen)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.content = content ?? throw new ArgumentNullException(nameof(content));
        this.signals = signals ?? throw new ArgumentNullException(nameof(signals));
        Resolutions = resolutions ?? throw new ArgumentNullException(nameof(resolutions));
        // Settings from disk are clamped, and a language with no pack falls back to "eng"; a
        // missing width or height takes the window's real size.
        Settings = Known(content.Settings.Clamped());
        if (Settings.Width is null || Settings.Height is null)
            Settings = Settings with { Width = screen.X, Height = screen.Y };
        realScreen = screen;
        strings = StringsOf(Settings.Language);
        menu = new TomeMenu(this) { Version = GameShell.Version };
        menu.Open(null);
        book = TomeBook.Load(content.Loader);
        bookPicking = book is null ? null : book.ToPage;
        pause = new PauseMenu(this, new PauseActions(Resume, RestartLevel, QuitLevel));
        content.Sounds?.PlayMusic(SoundBanks.Music, MenuMusic);
    }

    public ShellMode Mode => mode;
    public TomeMenu Menu => menu;
    public StringTable Strings => strings;
    public GameSettings Settings { get; private set; }
    public CampaignSaves Saves => content.Saves;

    public IReadOnlyList<string> Languages => content.Languages;
    public IReadOnlyList<Point> Resolutions { get; }
    public IReadOnlyDictionary<int, MapCutscene> Cutscenes => content.Cutscenes;

    public ISoundCue? Voice(SoundBanks bank, string cue) => content.Sounds?.Get(bank, cue);

    public void PlayMusic(string cue) => content.Sounds?.PlayMusic(SoundBanks.Music, cue);

    private StringTable StringsOf(string language)
    {
        // The game's pack is layered with the shell's own strings; with no pack, the shell's own
        // strings are all there is.
        try { return LanguagePack.Load(content.Files, language).With(OwnStrings.For(language)); }
        catch (Exception error) when (error is DirectoryNotFoundException or InvalidDataException or IOException)
        {
            Console.Error.WriteLine($"TelreLin: no strings for {language} ({error.Message})");
            return StringTable.Empty.With(OwnStrings.For(language));
        }
    }

    /// <summary>Own the options: they drive the audio, and they decide where to go</summary>
    public void Apply(GameSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var cleaned = Known(settings.Clamped());
        // Strings reload only when the language changes; the check is case-sensitive, so a change
        // of case alone also reloads them.
        if (cleaned.Language != Settings.Language) strings = StringsOf(cleaned.Language);
        Settings = cleaned;
        content.Sounds?.SetVolumes(cleaned.MusicVolume, cleaned.SoundVolume);
        ApplyHud();
        // A save that fails here must not take the screen down with it.
        try { cleaned.Save(content.SettingsPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("TelreLin: the settings were not saved (" + error.Message + ")");
        }
    }

    /// <summary>A language whose pack is not in the game is the game's own tongue</summary>
    private GameSettings Known(GameSettings settings)
    {
        // The match ignores case, so "ENG" counts as a known "eng".
        if (!content.Languages.Contains(settings.Language, StringComparer.OrdinalIgnoreCase))
            return settings with { Language = "eng" };
        return settings;
    }

    /// <inheritdoc/>
    public void Cue(string name)
        => content.Sounds?.Play(
            name.StartsWith("misc_", StringComparison.Ordinal) ? SoundBanks.Foley : SoundBanks.GUI, name);

    /// <inheritdoc/>
    public void Cue(string name, (string Name, float Value) variable)
    {
        var sounds = content.Sounds;
        if (sounds is null) return;
        sounds.Play(name.StartsWith("misc_", StringComparison.Ordinal) ? SoundBanks.Foley : SoundBanks.GUI,
            name, variables: [variable]);
    }

    /// <summary>
    /// The Tome is offered only while the drawing thread draws its pages, otherwise it is null
    /// everywhere it is read.
    /// </summary>
    private TomeBook? Book => signals.Book ? book : null;

    /// <inheritdoc/>
    public void Quit() => host.RequestExit();

    /// <summary>Take this frame's input, start whatever is due, and enter the pictures</summary>
    public void Tick(double dt)
    {
        var raw = host.Input.Value;
        // A zero or negative size, as a minimized window may report, keeps the last real size.
        if (raw.Screen.X > 0 && raw.Screen.Y > 0) realScreen = raw.Screen;
        // Pointer picking through the Tome's pages happens only in the menu while the Tome is
        // drawn.
        reader.Picking = mode == ShellMode.Menu && signals.Book ? bookPicking : null;
        menu.Book = Book;
        var read = reader.Read(raw, (float)dt);
        var scale = screen;
        // The pointer goes from real pixels to the menu's layout size, e.g. real 1920x1080 with a
        // 1280x720 layout turns (960, 540) into (640, 360); Math.Max keeps a zero size from
        // dividing by zero.
        read.Screen = new Point(read.Screen.X * scale.X / Math.Max(1, realScreen.X),
            read.Screen.Y * scale.Y / Math.Max(1, realScreen.Y));
        // This runs once, the first time the Tome is available; unless the main page is up with no
        // box open, it is settled at once.
        if (!bookSeen && Book is { } turnable)
        {
            bookSeen = true;
            if (mode != ShellMode.Menu || menu.Page is not MainPage || menu.HasBox) turnable.Settle();
        }

        var opened = Book?.Update((float)dt);
        if (opened is { } moving && moving.HasFlag(TomeBookEvents.Opening)) Cue("ui_menu_bookopen");
        switch (mode)
        {
            case ShellMode.Menu:
                // The end-page shot fades from ShotFade down to 0 at 1/ShotFade per second and
                // never goes below 0.
                shotShown = Math.Max(0, shotShown - (float)dt / ShotFade);
                menu.Update(read, screen, (float)dt);
                content.Sounds?.Update((float)dt, Array.Empty<System.Numerics.Vector3>());
                break;
            case ShellMode.Loading:
                TickLoading(dt);
                content.Sounds?.Update((float)dt, Array.Empty<System.Numerics.Vector3>());
                break;
            default:
                TickPlay(dt, read);
                break;
        }
    }

    /// <summary>What to draw this frame</summary>
    public void WriteFrame(ShellFrame frame, FrameTiming timing)
    {
        ArgumentNullException.ThrowIfNull(frame);
        frame.Screen = new ScreenMode(Settings.Width, Settings.Height, Settings.Fullscreen, Settings.VSync);
        frame.Language = Settings.Language;
        frame.Menu.Clear();
        frame.CaptureShot = false;
        frame.Menu.ScreenScale = InterfaceScale;
        frame.Play.Gui.Scale = InterfaceScale;
        frame.Mode = mode;
        // Level stays 0 with no play; level is raised before each entry, so a played level is
        // never 0, and the signals' default 0 never matches one.
        frame.Level = play == null ? 0 : level;
        frame.Channel = play?.Channel;
        switch (mode)
        {
            case ShellMode.Menu:
                Book?.Write(frame.Menu.Book, (float)realScreen.X / Math.Max(1, realScreen.Y));
                menu.Draw(frame.Menu, screen);
                frame.Menu.Shot = shotShown;
                break;
            case ShellMode.Loading:
                LoadingScreen.Write(frame.Menu, strings, chapter, tip, loadingSeconds, screen, LoadingAlpha, told);
                break;
            default:
                WritePlay(frame, timing);
                break;
        }
    }

    /// <summary>The level being played, when there is one</summary>
    public LevelPlay? Level => play;

    /// <summary>The play's own pause, opened by the key</summary>
    public bool Paused => paused;

    /// <summary>The end of an outcome being played out, when there is one</summary>
    public LevelEnding? Ending => ending;

    /// <summary>
    /// Start a chapter of a slot, or carry on where the player saved.
    /// </summary>
    public void Play(int slot, int chapter, bool resume = false, Narration? narration = null)
    {
        // Slots run 0 to 2; the exception names the chapter even when the slot is the one out of
        // range.
        if (slot is < 0 or >= 3 || chapter < 0 || chapter >= Chapters.Count)
            throw new ArgumentOutOfRangeException(nameof(chapter),
                $"no chapter {chapter} in slot {slot}");
        this.slot = slot;
        this.chapter = chapter;
        this.resume = resume;
        this.narration = narration;
        told = narration?.TextKey;
        // Next's upper bound is exclusive, so tip is 1 to 22.
        tip = Random.Shared.Next(1, 23);
        loadingSeconds = 0;
        mode = ShellMode.Loading;
        shotShown = 0;
        // The level is loaded on its own thread; its language is read on the menu's thread, here.
        var language = Settings.Language;
        // Anything Open throws faults the task and is reported by TickLoading, not here.
        loading = Task.Run(() => Open(chapter, language));
    }

    private LevelPlay Open(int chapter, string language)
    {
        var files = content.Files;
        var file = PlayGame.FindLevel(files, Chapters.Levels[chapter])
            ?? throw new FileNotFoundException("the game has no level " + Chapters.Levels[chapter]);
        var definition = LevelReader.Read(new MemoryStream(files.ReadAllBytes(file)), file);
        var play = LevelPlay.Open(definition, files, content.Loader, language);
        play.Hashes = (SavedCheckpoint.LevelHashOf(files, file, definition),
            SavedCheckpoint.DialogHashOf(files, definition));
        return play;
    }

    /// <summary>One step of the loading state: wait for the level, then enter it</summary>
    private void TickLoading(double dt)
    {
        loadingSeconds += dt;
        var task = loading;
        // The level enters only once it has loaded and any narration is done: no cue, a stopped
        // cue, or NarrationLimit seconds of loading.
        if (task is { IsCompleted: true } && (narration?.Cue is not { } cue || cue.IsStopped || loadingSeconds >= NarrationLimit))
        {
            loading = null;
            narration = null;
            content.Sounds?.StopMusic();
            // A faulted or cancelled task goes back to the menu with the innermost exception's
            // message.
            if (!task.IsCompletedSuccessfully)
            {
                Fail(task.Exception?.GetBaseException().Message ?? "the level did not load");
                return;
            }
            play = task.Result;
            // A saved checkpoint is handed over, with whether the player is continuing.
            var saved = Saves.Checkpoint(slot);
            // The resume flag travels only with a saved checkpoint; with none the level starts
            // fresh.
            if (saved is not null)
                play.Resume = (saved, resume);
            var sounds = content.Sounds;
            if (sounds is not null)
                play.Hear(sounds, owned: false);
            var controls = content.Controls;
            if (controls is not null)
                play.Bind(controls);
            // The HUD options reach the play here, since Apply cannot set them while play is null.
            ApplyHud();
            playing = new PlaySimulation(host, play, OpenPause);
            playing.Pause();
            // Each entry gets a new index, so a Shown or Captured left by an earlier entry,
            // restarts included, never counts for this one.
            level++;
            mode = ShellMode.Play;
            waiting = true;
            started = false;
            paused = false;
            ending = null;
            byDeath = false;
            playSeconds = 0;
            waitSeconds = 0;
        }
    }

    /// <summary>One step of play: the first sets the picture, then it plays</summary>
    private void TickPlay(double dt, MenuInput read)
    {
        if (play is null || playing is null) return;
        if (waiting)
        {
            loadingSeconds += dt;
            // The first step runs once to set the picture up; later steps only check for an error
            // and whether the level has been shown.
            if (!started)
            {
                // The first step sets the picture up.
                started = true;
                playing.Tick(dt);
            }
            else if (playing.Error is { } frameError)
                Fail(frameError);
            // The level is not shown until the TV buffers took its picture, or the wait runs out.
            else if (signals.Shown == level
                || play.Scene?.Definition.Model is not { Length: > 0 } || (waitSeconds += dt) > ShowTimeout)
            {
                waiting = false;
                told = null;
                playing.Pause();
            }
            return;
        }
        // While paused, only the pause menu, the transitions and the sounds advance; the play
        // itself is not stepped.
        if (paused)
        {
            pause.Update(read, screen);
            play?.Transitions.Step((float)dt);
            content.Sounds?.Update((float)dt, Array.Empty<System.Numerics.Vector3>());
            return;
        }
        playing.Tick(dt);
        if (playing.Error is { } error) { Fail(error); return; }
        // The step can open the pause through OpenPause, and such a step is not counted as play
        // time.
        if (paused || play is null) return;
        playSeconds += dt;
        // The checkpoint is written before the ending is taken, so a checkpoint requested in the
        // same step as an ending is still saved.
        WriteCheckpoint();
        TakeEnding();
        StepEnding((float)dt);
    }

    /// <summary>Write the checkpoint when the script asked for it</summary>
    private void WriteCheckpoint()
    {
        // Only requests marked SaveToDisk write; a null checkpoint writes nothing and leaves the
        // time uncounted.
        if (!play!.Requests.OfType<CheckpointRequest>().Any(r => r.SaveToDisk)) return;
        try
        {
            var saved = play.SaveCheckpoint();
            if (saved is null) return;
            // Time goes into the slot before the checkpoint so the two are saved together.
            KeepTime();
            Saves.SetCheckpoint(slot, saved);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException
            or JsonException or ArgumentException)
        {
            Console.Error.WriteLine("TelreLin: the checkpoint was not saved (" + error.Message + ")");
        }
    }

    /// <summary>Take the script's endgame request, or the loss of the last avatar</summary>
    private void TakeEnding()
    {
        var requests = play!.Requests;
        // During a restart fade, ending requests are dropped so no ending can start over it.
        if (restarting)
        {
            requests.RemoveAll(r => r is EndGameRequest);
            return;
        }
        // A script's ending replaces the one the deaths began.
        if (ending is null || byDeath)
        {
            if (requests.OfType<EndGameRequest>().FirstOrDefault(r
                => r.Outcome is EndGameCondition.Win or EndGameCondition.Loss
                    or EndGameCondition.WinCue or EndGameCondition.Loss2 or EndGameCondition.Loss3) is { } request)
            {
                ending = new LevelEnding(request.Outcome, 0, request.Phony) { ToEndPage = Book is not null };
                byDeath = false;
            }
        }
        requests.RemoveAll(r => r is EndGameRequest);
        // With no ending in hand and every player dead, a Loss3 ending starts, marked as by death.
        if (ending is null && AllDead(play))
        {
            ending = new LevelEnding(EndGameCondition.Loss3, 3f, phony: false);
            byDeath = true;
        }
        else if (byDeath && ending is { Waiting: true } && !AllDead(play))
        {
            // Players back on their feet take the death ending back.
            ending = null;
            byDeath = false;
        }
    }

    /// <summary>Whether every playing player's avatar is dead</summary>
    public static bool AllDead(LevelPlay play)
    {
        ArgumentNullException.ThrowIfNull(play);
        var players = play.Session.Players.Where(p => p.Playing).ToList();
        // With no playing players this is false, so an empty session never ends by death; an
        // avatar of null does not count as dead.
        return players.Count > 0 && players.All(p => p.Avatar is { IsDead: true });
    }

    /// <summary>Step the outcome in hand and act on what it asks</summary>
    private void StepEnding(float dt)
    {
        if (restarting)
        {
            // The restart waits for the fade to cover the picture, or at most a second.
            restartSeconds += dt;
            // RestartAtCheckpoint returning false means no checkpoint to go back to, so the
            // chapter is loaded again from its start.
            if (play!.Transitions.IsCovered || !play.Transitions.IsActive || restartSeconds > 1f)
            {
                restarting = false;
                if (!play.RestartAtCheckpoint())
                    RestartLevel();
            }
            return;
        }
        if (capturing is { } waited)
        {
            // The picture is still being written until the TV says so, or gives up.
            capturing = waited + dt;
            // Polling continues until the drawing thread reports the capture for this level or
            // CaptureTimeout passes; the end page is used only if the capture arrived.
            if (signals.Captured != level && capturing <= CaptureTimeout) return;
            capturing = null;
            CompleteChapter(endPage: signals.Captured == level);
            return;
        }
        var outcome = ending;
        if (outcome is null) return;
        // A music cue returned by the step plays at once.
        if (outcome.Step(dt) is { } music)
            content.Sounds?.PlayMusic(SoundBanks.Music, music);
        if (!outcome.IsOver) return;
        ending = null;
        byDeath = false;
        switch (outcome.Next)
        {
            case EndingNext.NextChapter:
                // The end page needs the Tome both when the ending began and now; a Loss2 ending
                // never gets one.
                if (outcome.ToEndPage && outcome.Outcome != EndGameCondition.Loss2 && Book is not null)
                {
                    // The picture is captured first, and the Tome opens onto the end page once it is.
                    capturing = 0;
                    break;
                }
                CompleteChapter();
                break;
            case EndingNext.Restart:
                // A fade back to the last checkpoint.
                play!.Transitions.Begin(TransitionKind.Fade, System.Numerics.Vector3.Zero, RestartFade);
                restarting = true;
                restartSeconds = 0;
                break;
        }
    }

    /// <summary>Open the play's own pause</summary>
    private void OpenPause()
    {
        // An outcome being played to its end, a capture or a restart is not to be paused.
        if (ending is { Waiting: false, Next: not EndingNext.None } || capturing is not null || restarting) return;
        paused = true;
        pause.Open(host.Input.Value.Pad.IsButtonDown(Buttons.Start));
        content.Sounds?.PauseAll();
        Cue("ui_menu_increase");
    }

    private void Resume()
    {
        paused = false;
        content.Sounds?.ResumeAll();
        playing?.Pause();
    }

    /// <summary>
    /// The chapter reloads with resume off and no narration, after the time so far is kept.
    /// </summary>
    private void RestartLevel()
    {
        KeepTime();
        LeaveLevel();
        Play(slot, chapter);
    }

    private void QuitLevel()
    {
        KeepTime();
        LeaveLevel();
        BackToMenu();
    }

    /// <summary>A won level, saved; the next chapter opens on its cutscenes</summary>
    private void CompleteChapter(bool endPage = false)
    {
        // A slot not yet saved starts at the chapter just played, with no time.
        var before = Saves[slot] ?? new CampaignSlot(chapter, chapter, false, 0);
        // The slot moves on from the chapter just won, and keeps the time played.
        var after = (before with { Chapter = chapter }).Completed() with { Seconds = before.Seconds + playSeconds };
        // Zeroed once folded in, so KeepTime cannot count the same seconds twice.
        playSeconds = 0;
        Save(after);
        // The level is saved, and the way back to it is spent.
        Saves.SetCheckpoint(slot, null);
        LeaveLevel();
        BackToMenu();
        // A looped slot finishing the last chapter has no next chapter, e.g. with Chapters.Count
        // 13 and chapter 12, next is null.
        int? next = after.Looped && chapter == Chapters.Count - 1 ? null : after.Chapter;
        if (endPage && Book is { } turnable)
        {
            // The Tome opens onto the end page, over the captured shot.
            turnable.EndLevel();
            menu.PushInstantly(new EndPage(menu, slot, next));
            // Starts the shot at full strength, and the menu's step fades it out.
            shotShown = ShotFade;
            return;
        }
        if (next is { } onward)
            CutscenePages.Begin(menu, slot, onward, resume: true);
    }

    /// <summary>Keep the play's own time, when a level was actually played</summary>
    public void Close()
    {
        if (play is not null) KeepTime();
    }

    /// <summary>Put the seconds of play in hand into the open slot</summary>
    private void KeepTime()
    {
        var current = Saves[slot];
        // With no slot saved the seconds are dropped, yet they are still zeroed.
        if (current is not null && playSeconds > 0)
            Save(current with { Seconds = current.Seconds + playSeconds });
        playSeconds = 0;
    }

    /// <summary>Keep a slot, at once and where the next start will read it</summary>
    private void Save(CampaignSlot value) => Saves.Set(slot, value);

    private void LeaveLevel()
    {
        // ResumeAll undoes the pause menu's PauseAll before StopAll.
        play?.Dispose();
        content.Sounds?.ResumeAll();
        content.Sounds?.StopAll(true);
        play = null;
        playing = null;
        paused = false;
        ending = null;
        byDeath = false;
        waiting = false;
        capturing = null;
        restarting = false;
    }

    /// <summary>Back to the menu and its music</summary>
    private void BackToMenu()
    {
        mode = ShellMode.Menu;
        menu.Page?.Enter();
        content.Sounds?.PlayMusic(SoundBanks.Music, MenuMusic);
    }

    /// <summary>A level that did not load says why, and lets the player go on</summary>
    private void Fail(string why)
    {
        Console.Error.WriteLine("TelreLin: the level stopped: " + why);
        KeepTime();
        LeaveLevel();
        BackToMenu();
        // The box has only an OK button, and pressing it does nothing more.
        menu.Ask(why, new MenuLabel<string>(strings.Get("#add_menu_ok")), MenuBox.Ok, _ => { }, "MenuDefault");
    }

    /// <summary>The loading screen's fade in</summary>
    private float LoadingAlpha => (float)Math.Min(1, loadingSeconds / 0.5);

    /// <summary>Give the play its own HUD options</summary>
    private void ApplyHud()
    {
        if (play is null) return;
        play.HealthBarOption = Settings.HealthBars;
        play.ShowsDamageNumbers = Settings.DamageNumbers;
        play.ShowsSpellWheel = Settings.SpellWheel;
    }

    /// <summary>Draw the play: the picture and whatever the pause, the end and the load add</summary>
    private void WritePlay(ShellFrame frame, FrameTiming timing)
    {
        if (playing is null) return;
        playing.WriteFrame(frame.Play, timing);
        // The play's picture is captured for the end page while no pause is drawn over it.
        frame.CaptureShot = capturing is not null && !paused;
        if (waiting)
        {
            // While the level waits to be shown, the play picture is still written but the frame
            // says Loading, and the loading screen is drawn over it.
            frame.Mode = ShellMode.Loading;
            LoadingScreen.Write(frame.Menu, strings, chapter, tip, loadingSeconds, screen, LoadingAlpha, told);
            return;
        }
        if (paused) pause.Draw(frame.Menu, screen);
        if (ending is { } outcome)
        {
            // Text is laid out for 720 lines, e.g. a 1080-line screen gives 1.5, placing the word
            // 45 units above the center.
            var scale = Math.Max(screen.Y, 1) / 720f;
            if (outcome.Word is { } word && outcome.WordAlpha > 0)
                frame.Menu.ScreenTexts.Add(new MenuText("Stonecross50", strings.Get(word),
                    new Vector2(screen.X / 2f, screen.Y / 2f - 30 * scale), TextAlignment.Center,
                    new Vector4(1, 1, 1, outcome.WordAlpha), scale));
            frame.Menu.Cover = outcome.Cover;
        }
    }
}
