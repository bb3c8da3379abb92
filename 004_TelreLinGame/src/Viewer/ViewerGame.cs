using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Particles;
using TelreLin.Content.Xnb;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;

namespace TelreLin.Game.Viewer;

/// <summary>
/// Shows an original .xnb level so that what is on screen can be judged against the real game.
/// </summary>
public sealed class ViewerGame : ThreadedGame<ViewerFrame>
{
    /// <summary>
    /// Counted only once the level, the renderer and the particles are all settled, so the first
    /// frames after that are not the ones saved.
    /// </summary>
    const int ScreenshotAfterFrames = 10;

    readonly ContentLoader loader;
    readonly SceneCatalog catalog;
    readonly int startScene;
    readonly string? screenshot;
    readonly bool gameCamera;
    ViewerSimulation? simulation;
    BasicEffect? effect;
    ShaderLibrary? shaders;
    Task<DeferredRenderer>? deferredLoading;
    DeferredRenderer? deferred;
    bool rWasDown;
    GpuLevel? level;
    Task<GpuLevel>? loading;
    int framesShown;
    ViewerParticles? particles;
    bool particlesStarted;
    double lastSeconds;
    bool useDeferred = true;
    readonly Stopwatch clock = Stopwatch.StartNew();
    int shownScene = -1;
    int loadingScene = -1;
    string status = "";
    string title = "";

    public ViewerGame(SceneCatalog catalog, ContentLoader loader, string? scene, string? screenshot = null, bool gameCamera = false)
        : base(() => new ViewerFrame(), updatesPerSecond: 60)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(loader);
        this.catalog = catalog;
        this.loader = loader;
        this.screenshot = screenshot;
        this.gameCamera = gameCamera;
        // Find(null) is 0, the first scene and the one the game itself loads first; a name that is not there starts
        // on it too.
        startScene = Math.Max(catalog.Find(scene), 0);                   // -1 is "not found".
        Window.Title = "TelreLin viewer";
    }

    /// <summary>The process's exit code: 1 when a screenshot was asked for and could not be taken.</summary>
    public int ExitCode { get; private set; }

    /// <summary>The catalog of what this content holds, and a loader that reads it.</summary>
    public static (SceneCatalog Catalog, ContentLoader Loader) Open(string contentDirectory)
    {
        ContentFileSystem files = new(contentDirectory);
        SceneCatalog catalog = SceneCatalog.Load(files);

        // A level with a scene we cannot read should not cost the whole of it, and a model we cannot read should
        // not cost the rest either; but either one is worth saying, or a missing level is indistinguishable from
        // one that is merely not here.
        foreach (string problem in catalog.Problems)
            Console.Error.WriteLine("TelreLin: skipped: " + problem);

        // Reads the same files the catalog was built from.
        return (catalog, new ContentLoader(files, XnbReaderRegistry.Magicka));
    }

    protected override ISimulation<ViewerFrame> CreateSimulation() =>
        simulation = new ViewerSimulation(this, catalog.Items.Count, startScene, catalog.SectionStarts, gameCamera);

    /// <summary>Everything that touches the graphics device: the simple view's effect, the shaders, and the deferred
    /// renderer and particle effects, which load on their own threads.</summary>
    protected override void LoadContent()
    {
        base.LoadContent();
        effect = new BasicEffect(GraphicsDevice);
        effect.EnableDefaultLighting();
        // Before the deferred pipeline, which is built from them.
        shaders = new ShaderLibrary(new ShaderSource(loader, GraphicsDriver.HasOwnFna3d()), GpuWork);
        // On its own thread: compiling the shader techniques is most of the wait.
        deferredLoading = Task.Run(() => DeferredRenderer.Create(shaders, GpuWork, loader));
        // On its own thread too: every particle the viewer draws comes from the effect library.
        particles = new ViewerParticles(Task.Run(() => EffectLibrary.Load(loader.Files)));

        // Exits only on a screenshot run; otherwise the window stays open and empty.
        if (catalog.Items.Count == 0)
            Fail("no scenes or models found in the content");
    }

    protected override void UnloadContent()
    {
        level?.Dispose();
        // The scene that is still loading, if there is one: or its textures and its effect outlive the game.
        if (loading is { IsCompletedSuccessfully: true } finished)
            finished.Result.Dispose();
        effect?.Dispose();
        deferred?.Dispose();
        // A renderer that finished loading but was never taken up is disposed too.
        if (deferred is null && deferredLoading is { IsCompletedSuccessfully: true } prepared)
            prepared.Result.Dispose();
        shaders?.Dispose();
        base.UnloadContent();
    }

    static readonly Color Sky = new(40, 44, 60);

    /// <summary>One drawn frame: the scene the frame asks for is switched to, and the level is drawn between the two
    /// simulated poses.</summary>
    protected override void Render(ViewerFrame? frame, TimeSpan now)
    {
        GraphicsDevice.Clear(Sky);

        // The effect is null until LoadContent has run.
        if (frame is null || catalog.Items.Count == 0 || effect is null)
            return;

        // Before drawing, so a level that finished loading is drawn on this very frame.
        Switch(frame.Scene);

        int batches = 0;
        if (level is { } drawn)
        {
            // Between the two simulated poses; a fresh camera is a pose with no motion behind it.
            float alpha = (float)frame.Timing.Alpha(now);
            // A zero-sized viewport reports an aspect of 0, which would make a degenerate
            // projection.
            float aspect = Math.Max(GraphicsDevice.Viewport.AspectRatio, 0.1f);
            // Until its shaders have compiled, or while R has asked for the simple view back, the level is drawn
            // as it was.
            DeferredRenderer? renderer = Deferred() is { } ready && useDeferred ? ready : null;
            ViewerView view = View(frame, alpha, aspect, renderer is not null);
            // Before the draw, so the particles drawn are this frame's.
            StepParticles();
            batches = renderer is not null ? renderer.Render(GraphicsDevice, drawn, Frame(view)) : drawn.Draw(GraphicsDevice, effect, view.View, view.Projection);
        }
        if (shownScene >= 0)
        {
            ViewerScene item = catalog.Items[shownScene];
            SetTitle($"TelreLin viewer - {item.Level} / {item.Scene} ({shownScene + 1} of {catalog.Items.Count})" +
                (deferred is not null && useDeferred ? " [original shaders]" : " [simple view]") +
                (frame.CurrentGame is null ? "" : " [game camera]") +
                (level is null ? "" : $", {batches} of {level.BatchCount} batches") +
                (particles is not null && particlesStarted ? $", {particles.Pool.LastActive + 1} particles" : "") +
                status);
        }

        // The renderer must be settled for the picture to be the one the viewer will go on showing; the particles
        // too, or a screencap of a level whose fires had not yet started would tell CI they work.
        if (screenshot is not null && level is not null && deferredLoading is null && particlesStarted && ++framesShown == ScreenshotAfterFrames)
        {
            // A success keeps an earlier 1 from Fail rather than resetting it to 0.
            ExitCode = Screenshots.Save(GraphicsDevice, screenshot) ? ExitCode : 1;
            Console.WriteLine(title + "; saved " + screenshot);
            RequestExit();
        }
    }

    /// <summary>The deferred renderer once it has loaded, and R switching between it and the simple view.</summary>
    DeferredRenderer? Deferred()
    {
        // Keys are ignored while the window is not focused; only the press edge toggles, so
        // holding R switches once.
        bool rDown = Input.Value.IsActive && Input.Value.Keyboard.IsKeyDown(Keys.R);
        if (rDown && !rWasDown)
            useDeferred = !useDeferred;
        rWasDown = rDown;

        if (deferred is null && deferredLoading is { IsCompleted: true } done)
        {
            if (done.IsCompletedSuccessfully)
            {
                deferred = done.Result;
                if (deferred.ParticlesUnavailable is { } noParticles)
                    Console.Error.WriteLine("TelreLin: no particles: " + noParticles);
                if (deferred.PostUnavailable is { } noPost)
                    Console.Error.WriteLine("TelreLin: no filter or bloom: " + noPost);
            }
            else
            {
                // Exception is null when the task was cancelled.
                Console.Error.WriteLine("TelreLin: the deferred pipeline is not available: " + (done.Exception?.GetBaseException().Message ?? "cancelled"));
                useDeferred = false;
            }
            // From here on the pipeline counts as settled, whether it loaded or not.
            deferredLoading = null;
        }

        return deferred;
    }

    ViewerView View(ViewerFrame frame, float alpha, float aspect, bool originalPipeline)
    {
        if (frame.CurrentGame is { } game)
        {
            (Matrix gameView, Matrix gameProjection, Vector3 gamePosition) = ViewerProjection.Game(frame.PreviousGame ?? game, game, alpha, aspect);
            // The eye point is set 200 units ahead along the game camera's view; the free camera
            // uses its own position.
            return new ViewerView(gameView, gameProjection, gamePosition, GameCamera.Direction, gamePosition + GameCamera.Direction * 200f);
        }

        FreeCamera camera = FreeCamera.Lerp(frame.Previous, frame.Current, alpha);
        (float near, float far) = ViewerProjection.ClipPlanes((level!.Bounds.Max - level.Bounds.Min).Length(), originalPipeline);
        Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(60f), aspect, near, far);
        return new ViewerView(camera.View, projection, camera.Position, Vector3.Normalize(camera.Forward), camera.Position);
    }

    DeferredFrame Frame(ViewerView view)
    {
        ViewerScene scene = catalog.Items[shownScene];
        // Repeats from 0 to 1 every second.
        float phase = (float)(clock.Elapsed.TotalSeconds % 1d);
        GlobalEffectValues globals = new(view.View, view.Projection, view.Position, view.EyeOfTheBeholder, phase);
        Vector3 shadowFocus = SunShadowView.Focus(view.Position, view.Forward, ViewerSimulation.GroundHeight(level!.Bounds));
        return new DeferredFrame(globals, level.Sun, SceneLighting.Fog(scene.Settings), new Vector3(Sky.R, Sky.G, Sky.B) / 255f, shadowFocus,
            (float)(clock.Elapsed.TotalSeconds % 3600d), particles?.Pool, PostProcessing.For(scene.Settings), null, CharacterRimLight.For(scene.Settings),
            null, null, null, null, null, default, null);
    }

    void StepParticles()
    {
        double seconds = clock.Elapsed.TotalSeconds;
        // A screenshot steps by a fixed sixtieth of a second, so its picture does not depend on how fast the machine is.
        float elapsed = screenshot is not null ? 1f / 60f : (float)(seconds - lastSeconds);
        lastSeconds = seconds;

        if (particles is null || level is null)
            return;

        if (!particlesStarted)
        {
            // Start can fail until the effect library is ready, so it is retried every frame; the
            // first Step comes on the frame after.
            particlesStarted = particles.Start(level.Effects);
            if (particlesStarted && particles.Error is { } error)
                Console.Error.WriteLine("TelreLin: no particles: the effects did not load: " + error);
            foreach (string missing in particles.Missing.Distinct())
                Console.Error.WriteLine("TelreLin: no visual effect named " + missing);
            return;
        }

        particles.Step(elapsed);
    }

    /// <summary>Takes up a scene that has finished loading, and starts loading the one the frame wants when it is not
    /// the one shown and nothing else is loading.</summary>
    void Switch(int wanted)
    {
        // A finished load is taken up even if another scene is wanted by now; the lines below then
        // start that one.
        if (loading is { IsCompleted: true } finished)
        {
            loading = null;
            level?.Dispose();
            level = null;
            // Set on failure too, so a scene that failed is not loaded again on every frame while
            // it stays wanted.
            shownScene = loadingScene;

            if (finished.IsCompletedSuccessfully)
            {
                level = finished.Result;
                // Particles start over from the new level's effects.
                particlesStarted = false;
                status = level.Warnings.Count == 0 ? "" : $" ({level.Warnings.Count} warnings)";
                if (simulation is not null)
                    simulation.Loaded.Value = new LoadedScene(shownScene, level.Bounds)
                    {
                        Mesh = level.CameraMesh,
                        Magnify = catalog.Items[shownScene].Settings?.Magnify
                    };

                foreach (string warning in level.Warnings)
                    Console.Error.WriteLine("TelreLin: skipped: " + warning);
            }
            else
            {
                status = " - failed: " + (finished.Exception?.GetBaseException().Message ?? "cancelled");
                // status[11..] drops the 11 characters of " - failed: ".
                Console.Error.WriteLine($"TelreLin: {catalog.Items[shownScene].Model}: " + status[11..]);
                Fail("the scene did not load: " + status[11..]);
            }
        }

        // One load at a time; a change of scene while one is loading waits for it to finish.
        if (loading is null && wanted != shownScene)
        {
            loadingScene = wanted;
            string model = catalog.Items[wanted].Model;
            SkyMapSettings? sky = catalog.Items[wanted].Settings?.SkyMap;
            loading = Task.Run(() => GpuLevel.Load(loader, model, GpuWork, sky));
        }
    }

    // Only a screenshot run gives up: an interactive viewer stays open on what it can show.
    void Fail(string reason)
    {
        if (screenshot is not null)
        {
            Console.Error.WriteLine("TelreLin: no screenshot: " + reason);
            ExitCode = 1;
            RequestExit();
        }
    }

    void SetTitle(string text)
    {
        // The window title is written only when the text changes, not on every frame.
        if (text != title)
        {
            title = text;
            Window.Title = text;
        }
    }
}
