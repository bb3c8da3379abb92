using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Particles;
using TelreLin.Content.Xna;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;
using TelreLin.Game.Viewer;

namespace TelreLin.Game.Play;

/// <summary>
/// What the player sees while a level is being played: the level model, its effects and its screen
/// cover, drawn through a `DeferredRenderer` on the game's graphics device.
/// </summary>
public sealed class PlayView : IDisposable {
    public static readonly Color Sky = Color.Black;

    readonly ContentLoader loader;
    readonly RenderQueue<GraphicsDevice> gpu;
    readonly ShaderLibrary shaders;
    readonly Task<EffectLibrary> library;
    readonly ModelCache models;
    readonly SpriteBatch sprites;
    readonly Texture2D white;

    readonly List<Matrix> parts = new();
    readonly HashSet<string> reported = new(StringComparer.OrdinalIgnoreCase);
    readonly Stopwatch clock = Stopwatch.StartNew();
    Task<DeferredRenderer>? deferredLoading;
    DeferredRenderer? deferred;
    GpuLevel? level;
    string? shownModel;
    string? loadingModel;
    Task<GpuLevel>? loading;
    EffectStage? effects;
    double lastSeconds;

    public PlayView(GraphicsDevice device, ContentLoader loader, RenderQueue<GraphicsDevice> gpu) {
        ArgumentNullException.ThrowIfNull(device);
        this.loader = loader ?? throw new ArgumentNullException(nameof(loader));
        this.gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
        sprites = new SpriteBatch(device);
        white = new Texture2D(device, 1, 1);
        white.SetData(new[] { Color.White });
        shaders = new ShaderLibrary(new ShaderSource(loader, GraphicsDriver.HasOwnFna3d()), gpu);
        // The closure captures this local rather than the view itself.
        var made = shaders;
        // Built off the calling thread; Deferred() picks up the result on a later frame, so `Gui`
        // and `IsShowing` stay null and false until then.
        this.deferredLoading = Task.Run(() => DeferredRenderer.Create(made, gpu, loader));
        models = new ModelCache(loader, gpu);
        this.library = Task.Run(() => EffectLibrary.Load(loader.Files));
    }

    /// <summary>Why the play screen is blank, if it is.</summary>
    public string? Failure { get; private set; }

    /// <summary>The level is loaded and its pipeline stack is ready to draw it.</summary>
    public bool IsShowing => level is not null && deferred is not null;

    /// <summary>The level's effects are loaded.</summary>
    public bool EffectsReady => effects is { IsReady: true };

    /// <summary>What the last frame drew, in draw batches - nothing showing draws none.</summary>
    public int Batches { get; private set; }

    /// <summary>How many particle effects are running right now.</summary>
    public int Effects => effects?.Running ?? 0;

    /// <summary>
    /// The screen's text pass, once the deferred renderer is ready; `null` before that.
    /// </summary>
    public GuiPass? Gui => Deferred()?.Gui;

    // The language the screen's text should be drawn in; the fonts for it load in the background and
    // are handed to the GUI pass once they are in.
    string language = "eng";
    Task<(string Language, Dictionary<string, (Content.PolygonHead.BitmapFontContent Style, Texture2DContent Image)>)>? fontsLoading;

    /// <summary>
    /// Which language the screen's text is drawn in - when it differs from the one shown, the screen's
    /// fonts are loaded for it and switched on a later frame.
    /// </summary>
    public string Language {
        get => language;
        set => language = value ?? throw new ArgumentNullException(nameof(value));
    }

    void FollowLanguage(GraphicsDevice device, GuiPass gui) {
        var finished = fontsLoading;
        if (finished is { IsCompleted: true }) {
            fontsLoading = null;
            if (finished.IsCompletedSuccessfully) gui.SetFonts(device, finished.Result.Language, finished.Result.Item2);
            // one attempt per choice: a language whose fonts did not load is reported and the screen
            // keeps the language it had
            else {
                Console.Error.WriteLine($"TelreLin: no {language} fonts for the screen's text: {finished.Exception?.GetBaseException().Message}");
                language = gui.Language;
            }
        }
        if (fontsLoading is null && gui.Language != language) {
            // Copied so the task loads the language chosen now, even if `Language` changes before
            // it runs.
            var wanted = language;
            var from = loader;
            fontsLoading = Task.Run(() => (wanted, GuiPass.ReadFonts(from, wanted)));
        }
    }

    /// <summary>The shader library everything draws through.</summary>
    public ShaderLibrary Shaders => shaders;

    /// <summary>The serial `<see cref="Begin"/>` was given, so a restart is told from the first showing of the level (zero is nothing to draw).</summary>
    public int Level { get; private set; }

    /// <summary>
    /// Starts a level: drops the one shown and sets up its effects, which load asynchronously; until
    /// they are in, `EffectsReady` is false.
    /// </summary>
    public void Begin(EffectChannel channel, int serial = 1) {
        ArgumentNullException.ThrowIfNull(channel);
        // The earlier level, its pending load and its effects are dropped before the new effects
        // are made.
        End();
        effects = new EffectStage(library, channel);
        Level = serial;
    }

    /// <summary>
    /// Draws the frame: clears to the sky colour, switches to the frame's model if needed, steps the
    /// particles (by one fixed step when `fixedStep` is set, by the wall clock otherwise), renders the
    /// level and, unless the renderer draws transitions itself, the screen cover.
    /// </summary>
    public void Render(GraphicsDevice device, PlayFrame frame, TimeSpan now, bool fixedStep = false) {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(frame);
        device.Clear(Sky);
        Switch(frame.Model, frame.Settings?.SkyMap);
        // Left at zero when no level or renderer is ready.
        Batches = 0;
        if (Deferred()?.Gui is { } gui) FollowLanguage(device, gui);
        if (level is not null && Deferred() is { } renderer) {
            float alpha = (float)frame.Timing.Alpha(now);
            // The floor keeps a zero-height viewport from yielding a zero aspect ratio.
            float aspect = Math.Max(device.Viewport.AspectRatio, 0.1f);
            StepParticles(fixedStep);
            Batches = renderer.Render(device, level, Frame(frame, alpha, aspect));
        }
        // The cover is drawn here whenever no renderer is drawing a level, or the renderer does
        // not draw transitions itself.
        if (!(level is not null && Deferred() is { DrawsTransitions: true })) DrawCover(device, frame.Cover ?? default);
    }

    /// <summary>
    /// The deferred pass frame for the level the frame is drawing: the game camera interpolated between
    /// the frame's two states, the effects, the models, and the sky colour the frame is cleared with.
    /// </summary>
    DeferredFrame Frame(PlayFrame frame, float alpha, float aspect) {
        var (view, projection, camera) = ViewerProjection.Game(frame.Previous, frame.Current, alpha, aspect);
        // A repeating zero-to-one phase: 12.75 s gives 0.75.
        float seconds = (float)(clock.Elapsed.TotalSeconds % 1);
        var globals = new GlobalEffectValues(
            view, projection, camera,
            // two hundred units along where the camera looks
            camera + GameCamera.Direction * 200f,
            seconds);
        var ground = Vector3.Lerp(frame.Previous.Ground, frame.Current.Ground, alpha);
        var settings = frame.Settings;
        var posed = Parts(frame);
        // The one-hour wrap keeps the float precise: 3725 s becomes 125 s.
        return new DeferredFrame(
            globals, level!.Sun, SceneLighting.Fog(settings), new Vector3(Sky.R, Sky.G, Sky.B) / 255f, ground,
            (float)(clock.Elapsed.TotalSeconds % 3600), effects?.Pool,
            PostProcessing.For(settings), models.Instances(frame.Models), CharacterRimLight.For(settings),
            posed, frame.Spells, models.Get, frame.Gui,
            posed is not null && frame.Highlighted.Count == frame.Parts.Count ? frame.Highlighted : null,
            frame.Transition ?? default,
            // the frozen liquids only while the shown model is the one the frame asks for
            string.Equals(frame.Model, shownModel, StringComparison.OrdinalIgnoreCase) ? frame.Liquids : null);
    }

    /// <summary>The level model's drawn part-matrices, while that model is the one being drawn and the frame's parts fit it; `null` otherwise.</summary>
    IReadOnlyList<Matrix>? Parts(PlayFrame frame) {
        // While a new model is still loading, `shownModel` is the old one and these parts do not
        // apply to it.
        if (level is null || !string.Equals(frame.Model, shownModel, StringComparison.OrdinalIgnoreCase) || frame.Parts.Count != level.PartUnrests.Count) return null;
        parts.Clear();
        parts.AddRange(frame.Parts.Select(ModelCache.Xna));
        return parts;
    }

    /// <summary>A stretched white pixel drawn in the cover's colour over the whole screen.</summary>
    public void DrawCover(GraphicsDevice device, ScreenCover cover) {
        ArgumentNullException.ThrowIfNull(device);
        // Any amount at or below zero draws nothing, and amounts above one are clamped to one.
        if (cover.Amount <= 0f) return;
        // Multiplying a Color scales its alpha along with its RGB, which matches AlphaBlend's
        // premultiplied blending.
        var tint = new Color(cover.Color.X, cover.Color.Y, cover.Color.Z) * Math.Clamp(cover.Amount, 0f, 1f);
        var viewport = device.Viewport;
        sprites.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
        sprites.Draw(white, new Rectangle(0, 0, viewport.Width, viewport.Height), tint);
        sprites.End();
    }

    /// <summary>The deferred renderer once its build has finished; a failed build is reported once.</summary>
    DeferredRenderer? Deferred() {
        if (deferred is null && deferredLoading is { IsCompleted: true } building) {
            if (building.IsCompletedSuccessfully) deferred = building.Result;
            else {
                Failure = "the deferred pipeline is not available: " + (building.Exception?.GetBaseException().Message ?? "cancelled");
                Console.Error.WriteLine("TelreLin: " + Failure);
            }
            deferredLoading = null;
        }
        return deferred;
    }

    void StepParticles(bool fixedStep) {
        double now = clock.Elapsed.TotalSeconds;
        // `lastSeconds` is updated in both modes, so going back to the wall clock does not step
        // the particles by the whole time spent in fixed steps.
        float elapsed = fixedStep ? 1f / 60f : (float)(now - lastSeconds);
        lastSeconds = now;
        effects?.Step(elapsed);
        // Each problem is reported once.
        if (effects is { Error: { } failure } && reported.Add(failure))
            Console.Error.WriteLine("TelreLin: no particles: the effects did not load: " + failure);
        // `reported.Add` filters while iterating, so each missing name is written once, matched
        // case-insensitively.
        foreach (string name in effects?.Missing.Where(reported.Add) ?? Enumerable.Empty<string>())
            Console.Error.WriteLine($"TelreLin: no visual effect named {name}");
    }

    /// <summary>
    /// Loads the model the frame asks for asynchronously and keeps drawing the last one until that
    /// load finishes; a failed load is reported and recorded in `Failure`.
    /// </summary>
    void Switch(string? model, Content.Levels.SkyMapSettings? sky) {
        // The previous level is disposed only when the new load has finished, so it stays on
        // screen for the whole load.
        if (loading is { IsCompleted: true } finished) {
            loading = null;
            level?.Dispose();
            level = null;
            // This is set even when the load failed, so the check below does not start the same
            // failing model again every frame.
            shownModel = loadingModel;
            if (finished.IsCompletedSuccessfully) {
                level = finished.Result;
                foreach (string warning in level.Warnings) Console.Error.WriteLine("TelreLin: skipped: " + warning);
            } else {
                Failure = $"{loadingModel}: " + (finished.Exception?.GetBaseException().Message ?? "cancelled");
                Console.Error.WriteLine("TelreLin: " + Failure);
            }
        }
        // Only one load runs at a time; a model asked for during a load is started on the first
        // frame after that load finishes.
        if (loading is null && model is not null && !string.Equals(model, shownModel, StringComparison.OrdinalIgnoreCase)) {
            loadingModel = model;
            loading = Task.Run(() => GpuLevel.Load(loader, model, gpu, sky, null));
        }
    }

    public void End() {
        // A load still running cannot be disposed now, so its level is disposed through the render
        // queue once it completes, and only if it succeeded.
        if (loading is { } finished) {
            loading = null;
            _ = finished.ContinueWith(t => {
                if (t.IsCompletedSuccessfully) gpu.Enqueue(_ => t.Result.Dispose());
            }, TaskScheduler.Default);
        }
        level?.Dispose();
        level = null; shownModel = null; loadingModel = null; effects = null;
        // A failed renderer build (no renderer and no build pending) keeps its `Failure` across
        // levels; any other failure is cleared.
        Level = 0; Failure = deferred is null && deferredLoading is null ? Failure : null;
    }

    public void Dispose() {
        End();
        models.Dispose();
        deferred?.Dispose();
        // A build that finished but was never collected by Deferred() still owns a renderer, which
        // is disposed here.
        if (deferred is null && deferredLoading is { IsCompletedSuccessfully: true } built) built.Result.Dispose();
        shaders.Dispose();
        white.Dispose();
        sprites.Dispose();
    }
}
