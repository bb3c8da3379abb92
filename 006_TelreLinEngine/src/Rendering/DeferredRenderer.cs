/*
 * Runs a deferred renderer over a loaded level, once per frame, on the graphics device. Create
 * loads the effects asynchronously and then builds the renderer on the render queue. Particles,
 * post, spells and GUI are optional: when one fails to load it records a reason string and the
 * world still renders. Each Render keeps five back-buffer-sized targets (depth, main, normal,
 * light, copy) across frames and rebuilds them on resize. It uploads liquid freeze data, places
 * the moving parts, draws the sun and light shadow maps, and applies the camera globals to every
 * effect. It then draws the depth and G-buffer passes, accumulates light, shades, and layers the
 * alpha passes before the post pass or a plain blit. The partMoves buffer filled by PlaceParts is
 * read through Move by every later draw in the same frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TelreLin.Content;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Content.XnAnimation;
using TelreLin.Engine.Particles;
using TelreLin.Engine.Threading;
using DepthFormat = Microsoft.Xna.Framework.Graphics.DepthFormat;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The deferred scene pipeline: draw opaque batches into depth, restore the depth and clear
/// colours into the G-buffer, draw the scene into the G-buffer render targets, light it, then
/// composite scene, lighting, sky, additive effects, particles and the cast spells, and hand
/// the result to the post passes in <see cref="Render"/>.
/// </summary>
public sealed class DeferredRenderer : IDisposable
{
    public const float FarPlane = 500f;

    /// <summary>
    /// Every effect the renderer draws with, in slot order.
    /// </summary>
    public static readonly string[] EffectNames =
    [
        "RenderDeferredEffectWOVT",
        "ClearEffect",
        "RestoreDepthEffect",
        "DirectionalLightEffect",
        "DeferredShadingEffect",
        "AdditiveEffect",
        "SkinnedModelDeferredEffect",
        "PointLightEffect",
        "SpotLightEffect",
        "RenderDeferredLiquidEffect",
        "LavaEffect",
        "SkyMapEffect",
    ];

    /// <summary>
    /// Filled in the constructor from EffectNames slots 0, 1, 2, 4, 5, 6, 9, 10 and 11; slots 3, 7
    /// and 8 go to the light pass and are not kept here.
    /// </summary>
    private readonly GameEffect deferred;
    private readonly GameEffect clear;
    private readonly GameEffect restoreDepth;
    private readonly GameEffect shading;
    private readonly GameEffect additive;
    private readonly GameEffect skinned;
    /// <summary>
    /// One reusable buffer, as long as the skinned effect's Bones array, rewritten by Palette for
    /// each model instance in turn.
    /// </summary>
    private readonly Matrix[] instancePalette;
    private readonly GameEffect water;
    private readonly GameEffect lava;
    private readonly GameEffect sky;
    private readonly LightPass lights;
    private readonly ParticlePass? particles;
    private readonly PostPass? post;
    /// <summary>
    /// The lights' shadow maps: drawn each frame before the G-buffer, read by the light
    /// accumulation, released in Dispose.
    /// </summary>
    private readonly LightShadows lightShadows = new();
    private readonly FullscreenQuad quad;
    private readonly SpriteBatch sprites;
    /// <summary>
    /// Null until the first Render; EnsureTargets builds all five at the back-buffer size.
    /// </summary>
    private RenderTarget2D? depth, main, normal, light, copy;
    /// <summary>
    /// The sun's square shadow target, rebuilt when the frame's map size changes and released when
    /// that size is zero or less.
    /// </summary>
    private RenderTarget2D? shadowMap;
    /// <summary>
    /// One move per level part, refilled by PlaceParts at the start of each Render and read through
    /// Move by the depth, G-buffer, shadow, additive and highlight draws.
    /// </summary>
    private Matrix[] partMoves = [];
    /// <summary>
    /// The camera frustum, reset from the frame's view-projection each Render and used by every
    /// camera-side cull.
    /// </summary>
    private readonly BoundingFrustum frustum = new(Matrix.Identity);
    /// <summary>
    /// A separate frustum for shadow views, so drawing casters never overwrites the camera frustum
    /// that later passes still cull with.
    /// </summary>
    private readonly BoundingFrustum shadowFrustum = new(Matrix.Identity);

    /// <summary>Why the particle pass is off — the effect is part of the editable content —
    /// or <c>null</c> when it is on.</summary>
    public string? ParticlesUnavailable { get; private set; }

    /// <summary>Why the GUI pass is off or <c>null</c> when it is on.</summary>
    public string? GuiUnavailable { get; private set; }

    /// <summary>The loaded GUI art, or <c>null</c>.</summary>
    public GuiPass? Gui => gui;

    /// <summary>Why the spell pass is off or <c>null</c> when it is on.</summary>
    public string? SpellsUnavailable { get; private set; }

    /// <summary>Whether the post passes draw the transition fades.</summary>
    public bool DrawsTransitions => post?.DrawsTransitions ?? false;

    /// <summary>Why the post pass is off — the effects are part of the editable
    /// content — or <c>null</c> when it is on.</summary>
    public string? PostUnavailable { get; private set; }

    /// <summary>
    /// The particles' loaded parts — the effect binary and the texture sheets — built off-thread.
    /// </summary>
    private sealed record ParticleResources(GameEffect Effect, Texture3D[] Sheets);

    /// <summary>
    /// Load the effects off the render thread, then build the renderer on it — the effects are
    /// part of the editable content, so they do not exist at any fixed place.
    /// </summary>
    public static async Task<DeferredRenderer> Create(
        ShaderLibrary shaders,
        RenderQueue<GraphicsDevice> gpu,
        ContentLoader? loader = null)
    {
        ArgumentNullException.ThrowIfNull(shaders);
        ArgumentNullException.ThrowIfNull(gpu);
        // The effects load concurrently, and Task.WhenAll returns them in EffectNames order, which
        // the constructor's fixed slot indices rely on; any failure here propagates, since these
        // effects are required.
        var effects = await Task.WhenAll(EffectNames.Select(shaders.Load)).ConfigureAwait(false);

        // Particles load only when a content loader is given; without one, both the resources and
        // the reason stay null.
        var (particleResources, unavailable) = loader is null
            ? (null, null)
            : await LoadParticles(shaders, gpu, loader).ConfigureAwait(false);
        // The post effects load whether or not a loader is given; a failure only turns the post
        // pass off.
        var (postEffects, postUnavailable) = await LoadPost(shaders).ConfigureAwait(false);
        DeferredRenderer renderer;
        try
        {
            // The constructor creates GPU resources, so it runs on the render queue with the
            // device the queue supplies.
            renderer = await gpu.Enqueue(device => new DeferredRenderer(
                device,
                effects,
                particleResources,
                postEffects)).ConfigureAwait(false);
        }
        catch
        {
            // A renderer that was never built cannot own the textures; dispose them across.
            if (particleResources is not null)
            {
                // Queued without awaiting so the original exception is rethrown at once; the
                // sheets are released later on the render thread.
                gpu.Enqueue(_ => Array.ForEach(particleResources.Sheets, s => s.Dispose()));
            }

            throw;
        }
        // ??= keeps a reason the constructor already set, for example a rejected particle
        // bytecode, over the load-time message.
        renderer.ParticlesUnavailable ??= unavailable;
        renderer.PostUnavailable ??= postUnavailable;

        // The spell and GUI passes; each records why it is off.
        if (loader is not null)
        {
            // Spells and then the GUI load in sequence; each catches every failure except
            // cancellation itself, so this catch runs mainly on cancellation, and the half-built
            // renderer is then released on the render queue instead of being returned.
            try
            {
                await renderer.LoadSpells(shaders, gpu, loader).ConfigureAwait(false);
                await renderer.LoadGui(shaders, gpu, loader).ConfigureAwait(false);
            }
            catch
            {
                // The renderer owns the loaded resources; release them across before propagating.
                gpu.Enqueue(_ => renderer.Dispose());
                throw;
            }
        }
        return renderer;
    }

    private async Task LoadSpells(ShaderLibrary shaders, RenderQueue<GraphicsDevice> gpu, ContentLoader loader)
    {
        try
        {
            // The spell pass is given the renderer's additive effect to share.
            var pass = await SpellPass.Load(shaders, gpu, loader, additive).ConfigureAwait(false);
            spells = pass;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The world renders without its spells.
            SpellsUnavailable = e.GetBaseException().Message;
        }
    }

    private async Task LoadGui(ShaderLibrary shaders, RenderQueue<GraphicsDevice> gpu, ContentLoader loader)
    {
        try
        {
            // The string "eng" is passed to the GUI loader as it stands.
            var pass = await GuiPass.Load(shaders, gpu, loader, "eng").ConfigureAwait(false);
            gui = pass;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            GuiUnavailable = e.GetBaseException().Message;
        }
    }

    private static async Task<(GameEffect[]?, string?)> LoadPost(ShaderLibrary shaders)
    {
        try
        {
            // Filter and bloom load together; if either fails, the outer catch turns the whole
            // post pass off with that message.
            var primaries = await Task.WhenAll(
                shaders.Load("FilterEffect"),
                shaders.Load("BloomEffect")).ConfigureAwait(false);
            GameEffect? fade;
            try
            {
                fade = await shaders.Load("FadeTransitionEffect").ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The fade is optional; the primaries are not.
                fade = null;
            }
            // The array always has three slots; when the fade failed, slot 2 is null, and the
            // constructor passes it on as no fade.
            return ([.. primaries, fade!], null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // GetBaseException reaches the innermost exception, so the reason shown is the root
            // cause rather than a wrapper's message.
            return (null, e.GetBaseException().Message);
        }
    }

    private static async Task<(ParticleResources?, string?)> LoadParticles(
        ShaderLibrary shaders,
        RenderQueue<GraphicsDevice> gpu,
        ContentLoader loader)
    {
        try
        {
            // The effect and the sheets load in sequence; a failure in either leaves the particle
            // pass off with that message.
            var effect = await shaders.Load("ParticleEffect").ConfigureAwait(false);
            var sheets = await ParticleSheets.Load(loader, gpu).ConfigureAwait(false);
            return (new ParticleResources(effect, sheets), null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (null, e.GetBaseException().Message);
        }
    }

    private DeferredRenderer(
        GraphicsDevice device,
        IReadOnlyList<GameEffect> effects,
        ParticleResources? particleResources,
        GameEffect[]? postEffects)
    {
        (deferred, clear, restoreDepth, shading, additive, skinned) =
            (effects[0], effects[1], effects[2], effects[4], effects[5], effects[6]);
        (water, lava, sky) = (effects[9], effects[10], effects[11]);
        // One identity matrix per element of the skinned effect's Bones array; for example, 60
        // elements give 60 identities. Without a Bones parameter the length is zero, and the check
        // below rejects that.
        bindPose = [.. Enumerable.Repeat(Matrix.Identity, skinned.Effect.Parameters["Bones"]?.Elements.Count ?? 0)];
        // The instance palette is sized to match the bind pose, so Palette always fills the
        // shader's whole array.
        instancePalette = new Matrix[bindPose.Length];
        // The technique counts must exceed the highest index the draws select, such as deferred 4
        // and 5 and skinned 3 and 4 for the depth and shadow passes. The check runs before any GPU
        // resource is created here, so throwing leaves nothing to release.
        if (deferred.Effect.Techniques.Count <= 5 || skinned.Effect.Techniques.Count <= 4
            || water.Effect.Techniques.Count <= 3 || lava.Effect.Techniques.Count <= 2 || bindPose.Length == 0
            // The sky draw binds these parameters; the shared effect needs them all.
            || !new[] { "SourceTexture0", "SourceDimensions", "Color", "DestinationDimensions" }
                .All(new FnaEffectParameters(sky.Effect).Contains))
        {
            throw new InvalidDataException("the deferred effects do not have the expected techniques");
        }
        if (postEffects is not null)
        {
            try
            {
                // Only InvalidDataException turns post off here; any other exception leaves the
                // constructor. A reason set here wins over the load-time one because of the ??= in
                // Create.
                post = new PostPass(postEffects[0], postEffects[1], postEffects.Length > 2 ? postEffects[2] : null);
            }
            catch (InvalidDataException e) { PostUnavailable = e.Message; }
        }
        // The light pass takes the directional, point and spot light effects from slots 3, 7 and
        // 8.
        lights = new LightPass(device, effects[3], effects[7], effects[8]);
        // If FullscreenQuad throws, quad is still null; if SpriteBatch throws, the quad already
        // exists. The ?. in the catch covers both cases.
        try
        {
            quad = new FullscreenQuad(device);
            sprites = new SpriteBatch(device);
        }
        catch
        {
            // The light pass owns its buffers; release them before the constructor throws.
            lights.Dispose();
            quad?.Dispose();
            throw;
        }
        // The particle sheets pass to ParticlePass; on InvalidDataException no pass owns them, so
        // they are released here.
        if (particleResources is not null)
        {
            try
            {
                particles = new ParticlePass(
                    device, particleResources.Effect, particleResources.Sheets);
            }
            catch (InvalidDataException e)
            {
                // The bytecode is data too; without this the constructor would throw and the
                // renderer arrive disposed with the textures lost.
                ParticlesUnavailable = e.Message;
                Array.ForEach(particleResources.Sheets, s => s.Dispose());
            }
        }
    }

    /// <summary>
    /// Loaded into Bones once per opaque pass, before the level batches, so skinned level geometry
    /// draws unposed.
    /// </summary>
    private readonly Matrix[] bindPose;
    /// <summary>
    /// A list reused every frame by DrawPost; it is cleared both before it is filled and after it
    /// is drawn.
    /// </summary>
    private readonly List<IScenePostEffect> postEffects = [];
    private readonly ShieldsPost shieldsPost = new();

    /// <summary>
    /// Adapts the spell pass's shield drawing to the scene-post interface; it draws nothing unless
    /// both properties are set for the frame.
    /// </summary>
    private sealed class ShieldsPost : IScenePostEffect
    {
        public SpellPass? Spells { get; set; }
        public SpellPictures? Pictures { get; set; }
        public int ZIndex => ShieldZ;
        /// <summary>
        /// The shields do not sample the scene, so DrawPost makes no scene copy when they are the
        /// only entry.
        /// </summary>
        public bool ReadsScene => false;

        public void Draw(GraphicsDevice device, ScenePost post)
        {
            SpellPass? spells = Spells;
            SpellPictures? pictures = Pictures;
            if (spells is null || pictures is null)
            {
                return;
            }

            spells.DrawShields(device, pictures, post.Globals, post.Depth);
        }
    }

    /// <summary>
    /// The shields' sort key in DrawPost's ascending z-index order.
    /// </summary>
    internal const int ShieldZ = 90;
    private GuiPass? gui;
    private SpellPass? spells;
    /// <summary>
    /// Null until the first DrawHighlights, which checks for technique 6 and the highlight
    /// parameters once and keeps the result for the renderer's life.
    /// </summary>
    private bool? highlightable;

    /// <summary>
    /// Result = source × (1 − destination) + destination, so light adds without going past 1; for
    /// example, destination 0.5 and source 0.5 give 0.25 + 0.5 = 0.75.
    /// </summary>
    internal static readonly BlendState AdditiveBlend = new()
    {
        ColorSourceBlend = Blend.InverseDestinationColor,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.InverseDestinationColor,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// Parameter wrappers over the four opaque effects, built once per DrawOpaque call and shared
    /// by all its batches.
    /// </summary>
    private readonly record struct OpaqueEffects(
        FnaEffectParameters Deferred,
        FnaEffectParameters Characters,
        FnaEffectParameters Water,
        FnaEffectParameters Lava);

    /// <summary>
    /// For each batch with a freeze buffer, copies a matching liquid's values when its version or
    /// source differs from what was last uploaded. Arrays shorter than the batch's vertex count are
    /// skipped, which leaves the old data in place.
    /// </summary>
    private static void UploadFreeze(GpuLevel level, IReadOnlyList<LiquidFreeze>? liquids)
    {
        if (liquids is null || liquids.Count == 0)
        {
            return;
        }

        foreach (GpuBatch batch in level.Batches)
        {
            DynamicVertexBuffer? freeze = batch.Freeze;
            if (freeze is null)
            {
                continue;
            }

            foreach (LiquidFreeze entry in liquids)
            {
                // When several entries share a key, each differing entry uploads in turn and the
                // last one's data stays.
                if (entry.Key == batch.Liquid
                    && (entry.Version != batch.FreezeVersion || entry.Source != batch.FreezeSource)
                    && entry.Values.Length >= batch.VertexCount)
                {
                    // Discard lets the driver hand over fresh storage instead of waiting for the
                    // GPU to finish reading the old contents. The stored version and source make
                    // an unchanged entry skip the upload next frame.
                    freeze.SetData(entry.Values, 0, batch.VertexCount, SetDataOptions.Discard);
                    (batch.FreezeVersion, batch.FreezeSource) = (entry.Version, entry.Source);
                }
            }
        }
    }

    /// <returns>Opaque batches drawn this frame (the G-buffer pass).</returns>
    public int Render(
        GraphicsDevice device,
        GpuLevel level,
        DeferredFrame frame)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(frame);
        // The targets must exist at the current back-buffer size before any pass binds them.
        EnsureTargets(device);
        UploadFreeze(level, frame.Liquids);
        // CullNone is the default for the frame; the shadow and highlight draws set their own cull
        // mode and restore this one.
        device.RasterizerState = RasterizerState.CullNone;
        UnbindTextures(device);

        var globals = frame.Globals;
        frustum.Matrix = globals.ViewProjection;
        // Parts are placed before the lighting, shadows and culls, all of which read their moves
        // through Move.
        PlaceParts(level, frame);
        var lighting = PartLight.Place(level, frame.Parts);
        // The cast spells' point lights join the level's.
        if (frame.Spells is { Points.Count: > 0 } pictured)
        {
            // The spell lights are appended after the level's, leaving the level's own list
            // untouched.
            lighting = lighting with { Points = [.. lighting.Points, .. pictured.Points] };
        }

        // The sun is replaced before DrawSunShadow, which reads its map size and direction.
        frame = frame with { Sun = lighting.Sun(frame.Sun) };
        var sun = DrawSunShadow(device, level, frame);
        // Each light's casters are drawn with the light's matrix as the view and identity as the
        // projection, culled with the cull mode the light shadows pass in.
        lightShadows.Draw(device, lighting, frustum, (view, cull) => DrawCasters(device, level, frame, view, Matrix.Identity, cull));
        // DrawCasters left the opaque effects with light matrices; re-applying the camera globals
        // here, after every shadow draw, is what keeps the G-buffer from drawing from the last
        // light's view.
        foreach (GameEffect effect in new[]
            {
                deferred, clear, restoreDepth, shading, additive, skinned,
                water, lava, sky,
            }.Concat(lights.Effects).Concat(post?.Effects ?? [])
            .Concat(spells?.Effects ?? []).Concat(gui?.Effects ?? []))
        {
            effect.Globals.Apply(globals);
        }

        UnbindTextures(device);

        // Pass 1: depth only.
        device.SetRenderTarget(depth);
        // Only depth and stencil are cleared; the clear effect's full-target quad then writes the
        // depth target's colour.
        device.Clear(ClearOptions.DepthBuffer | ClearOptions.Stencil, Color.White, 1f, 0);
        quad.Draw(device, clear, BlendState.Opaque);
        DrawOpaque(device, level, frame, OpaqueKind.Depth, frustum);

        UnbindTextures(device);

        // Pass 2: G-buffer. The restore writes the captured depth and the clear colours
        // before the opaque batches draw over them.
        device.SetRenderTargets(main, normal);
        // The main target has its own depth buffer, cleared here; the restore quad then refills
        // depth from the captured depth texture, puts the background with alpha 0 in main and
        // NormalClear in normal.
        device.Clear(ClearOptions.DepthBuffer | ClearOptions.Stencil, Color.Black, 1f, 0);
        var restore = new FnaEffectParameters(restoreDepth.Effect);
        restore.SetValue("SourceTexture0", depth);
        restore.SetValue("Color0", new Vector4(frame.Background, 0f));
        restore.SetValue("Color1", NormalClear);
        quad.Draw(device, restoreDepth, BlendState.Opaque);
        // Only this G-buffer count is returned; the depth and shadow draws are not counted.
        int drawn = DrawOpaque(device, level, frame, OpaqueKind.GBuffer, frustum);

        // 3b: light accumulation.
        UnbindTextures(device);
        device.SetRenderTarget(light);
        device.Clear(Color.Transparent);
        // The accumulation reads normal and depth from the G-buffer, along with the sun's map
        // (null when disabled) and the light shadows.
        lights.Accumulate(device, quad, lighting, frame, frustum, normal, depth, sun, lightShadows);
        // The capsules draw into the same light target while it is bound.
        if (frame.Spells is { } capsules)
        {
            spells?.Capsules.Draw(device, capsules.Lights, frustum, globals.CameraPosition, normal, depth);
        }

        // The shading reads a copy of the scene.
        UnbindTextures(device);
        // The composite writes into main, and a bound target cannot be sampled in the same draw,
        // so the scene is copied first.
        device.SetRenderTarget(copy);
        Blit(device, main);

        // 3c: shading composite.
        UnbindTextures(device);
        // Main was created with PreserveContents, so its colour and G-buffer depth survive the
        // switches; the alpha passes below test against that depth.
        device.SetRenderTarget(main);
        var shade = new FnaEffectParameters(shading.Effect);
        shade.SetValue("SourceTexture0", copy);
        shade.SetValue("SourceTexture1", normal);
        shade.SetValue("SourceTexture2", depth);
        shade.SetValue("SourceTexture4", light);
        // The level fog.
        shade.SetValue("FogEnable", frame.Fog.Enabled);
        shade.SetValue("FogStart", frame.Fog.Start);
        shade.SetValue("FogEnd", frame.Fog.End);
        shade.SetValue("FogColor", frame.Fog.Color);
        quad.Draw(device, shading, BlendState.Opaque);

        // Alpha passes: sky, additive effects, highlights, the spells, particles.
        DrawSky(device, level);
        // Level batches look up textures through the level; model batches use their own model's
        // lookup inside DrawAdditive.
        DrawAdditive(device, level, level.TextureFor, frame.Models);
        DrawHighlights(device, level, frame);
        if (frame.Spells is { } pictures)
        {
            spells?.Draw(device, pictures, globals, frame.ModelOf);
        }

        if (particles is not null && frame.Particles is { } pool)
        {
            particles.Draw(device, pool, globals.View, globals.Projection, depth);
        }

        // The scene-post effects draw last onto main, after the particles, while main's depth is
        // still usable.
        DrawPost(device, frame);

        UnbindTextures(device);

        if (post is not null)
        {
            // The post pass takes main as its source; the GUI is drawn through the callback on
            // whatever the pass provides.
            post.Draw(
                device,
                quad,
                main,
                frame.Post ?? PostProcessing.Default,
                on =>
                {
                    // The menu art: one sprite at its scaled corner, over the scene.
                    if (frame.Gui is { } gui)
                    {
                        // The window is main's size, which matches the back buffer after
                        // EnsureTargets.
                        var window = new Point(main.Width, main.Height);
                        var corner = MenuPicture.Scaled(window, gui.Scale);
                        this.gui?.Draw(on, gui, globals.ViewProjection, corner.X, corner.Y);
                    }
                },
                frame.Transition);
        }
        else
        {
            // The fallback composite has no post pass to carry the GUI; draw it onto the scene.
            if (frame.Gui is { } placed)
            {
                var window = new Point(main.Width, main.Height);
                var corner = MenuPicture.Scaled(window, placed.Scale);
                gui?.Draw(device, placed, globals.ViewProjection, corner.X, corner.Y);
            }
            UnbindTextures(device);
            // A null target is the back buffer, so this copies the finished scene to the screen.
            device.SetRenderTarget(null);
            Blit(device, main);
        }

        UnbindTextures(device);
        return drawn;
    }

    /// <summary>
    /// Unbinds every texture the previous pass read.
    /// </summary>
    private static void UnbindTextures(GraphicsDevice device)
    {
        // A texture still bound as a sampler input cannot be bound as a render target, so all 16
        // stages are cleared between passes; sampler 0 returns to LinearWrap.
        for (int stage = 0; stage < 16; stage++)
        {
            device.Textures[stage] = null;
        }
        device.SamplerStates[0] = SamplerState.LinearWrap;
    }

    /// <summary>Plain full-target copy.</summary>
    private void Blit(GraphicsDevice device, Texture2D source)
    {
        // Immediate mode with an opaque blend, point sampling and no depth copies texels unchanged
        // over the current viewport.
        sprites.Begin(
            SpriteSortMode.Immediate, BlendState.Opaque,
            SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
        Viewport view = device.Viewport;
        sprites.Draw(source, new Rectangle(0, 0, view.Width, view.Height), Color.White);
        sprites.End();
    }

    private void EnsureTargets(GraphicsDevice device)
    {
        int width = device.PresentationParameters.BackBufferWidth;
        int height = device.PresentationParameters.BackBufferHeight;
        // Only main's size is checked, since all five targets are always rebuilt together; for
        // example, a resize from 1280×720 to 1920×1080 rebuilds them once, and later frames return
        // here.
        if (main is not null && main.Width == width && main.Height == height)
        {
            return;
        }

        DisposeTargets();
        // Depth is stored as a single-float colour that later passes can sample, with its own
        // depth-stencil buffer for testing.
        depth = new RenderTarget2D(device, width, height, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
        main = new RenderTarget2D(
            device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8,
            0, RenderTargetUsage.PreserveContents);
        normal = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
        light = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
        copy = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
    }

    private void DisposeTargets()
    {
        foreach (var target in new[] { depth, main, normal, light, copy })
        {
            target?.Dispose();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        DisposeTargets();
        shadowMap?.Dispose();
        lightShadows.Dispose();
        quad.Dispose();
        sprites.Dispose();
        lights.Dispose();
        particles?.Dispose();
        post?.Dispose();
        spells?.Dispose();
        gui?.Dispose();
    }

    // The sun's shadow map: a square target of the sun's map size, drawn from the sun's view
    // around the shadow focus; no map when the size is zero.
    private SunShadow? DrawSunShadow(GraphicsDevice device, GpuLevel level, DeferredFrame frame)
    {
        // A size of zero or less turns the sun's shadow off and releases the old map.
        int size = frame.Sun.ShadowMapSize;
        if (size <= 0)
        {
            shadowMap?.Dispose();
            shadowMap = null;
            return null;
        }

        // The map is square, so comparing the width alone detects a size change.
        if (shadowMap is null || shadowMap.Width != size)
        {
            shadowMap?.Dispose();
            shadowMap = null; // keep the null invariant if reallocation throws
            shadowMap = new RenderTarget2D(device, size, size, false, SurfaceFormat.Single, DepthFormat.Depth24);
        }

        var view = SunShadowView.Around(frame.Sun.Direction, frame.ShadowFocus, size);
        device.SetRenderTarget(shadowMap);
        // NoCaster fills every texel with a depth far beyond the 500 far plane, so texels no
        // caster covers hold a larger value than any drawn one.
        device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, NoCaster, 1f, 0);
        // Counter-clockwise culling is used for the sun's casters; DrawCasters restores CullNone
        // afterward.
        DrawCasters(device, level, frame, view.LightView, view.LightProjection, RasterizerState.CullCounterClockwise);
        return new SunShadow(shadowMap, view);
    }

    private static readonly Vector4 NormalClear = new(0.5f, 0.75f, 0.5f, 0.5f);
    private static readonly DepthStencilState SkyDepth = new()
    {
        DepthBufferEnable = true,
        DepthBufferWriteEnable = false,
        DepthBufferFunction = CompareFunction.LessEqual,
    };
    /// <summary>
    /// The sun shadow map's clear value for texels that no caster covers.
    /// </summary>
    private static readonly Vector4 NoCaster = new(1e6f);

    /// <summary>Draws the opaque shadow casters from a light's view.</summary>
    private void DrawCasters(GraphicsDevice device, GpuLevel level, DeferredFrame frame, Matrix view, Matrix projection, RasterizerState cull)
    {
        // Only the four opaque effects get the light's matrices; they keep them until Render
        // applies the camera globals again.
        var globals = frame.Globals with { View = view, Projection = projection };
        foreach (GameEffect effect in new[] { deferred, skinned, water, lava })
        {
            effect.Globals.Apply(globals);
        }

        shadowFrustum.Matrix = globals.ViewProjection;
        // The light's cull mode applies only to these caster draws and is restored to CullNone
        // afterward.
        device.RasterizerState = cull;
        DrawOpaque(device, level, frame, OpaqueKind.Shadow, shadowFrustum);
        device.RasterizerState = RasterizerState.CullNone;
    }

    /// <summary>Opaque batches; batches the view culls draw nothing.</summary>
    private int DrawOpaque(GraphicsDevice device, GpuLevel level, DeferredFrame frame, OpaqueKind pass, BoundingFrustum view)
    {
        var effects = new OpaqueEffects(
            new FnaEffectParameters(deferred.Effect),
            new FnaEffectParameters(skinned.Effect),
            new FnaEffectParameters(water.Effect),
            new FnaEffectParameters(lava.Effect));
        device.BlendState = BlendState.Opaque;
        device.DepthStencilState = DepthStencilState.Default;
        int drawn = 0;
        // All skinned draws in the call share one technique, 3 for depth, 4 for shadow and 0 for
        // the G-buffer, so it is set once; liquid and deferred techniques are chosen per batch.
        skinned.Effect.CurrentTechnique = skinned.Effect.Techniques[pass switch
        {
            OpaqueKind.Depth => 3,
            OpaqueKind.Shadow => 4,
            _ => 0,
        }];
        var rim = frame.RimLight ?? CharacterRimLight.Default;
        effects.Characters.SetValue("RimLightGlow", rim.Glow);
        effects.Characters.SetValue("RimLightPower", rim.Power);
        effects.Characters.SetValue("RimLightBias", rim.Bias);
        // Level batches draw with the identity palette; each model instance below swaps in its
        // own.
        skinned.Effect.Parameters["Bones"].SetValue(bindPose);
        foreach (GpuBatch batch in level.Batches)
        {
            Matrix move = Move(batch);
            // Bounds are moved by the part's move only, while the draw's world is batch.World
            // times that move.
            if (!view.Intersects(Transformed(batch.Bounds, move)))
            {
                continue;
            }
            if (DrawOpaque(device, level, batch, batch.World * move, frame, pass, effects))
            {
                drawn++;
            }
        }
        // The visible models, each with its own skeleton, tint and emissive; skinned batches
        // of posed models skip the cull.
        foreach (ModelInstance instance in frame.Models ?? [])
        {
            // Each instance's palette is loaded before its own batches draw.
            skinned.Effect.Parameters["Bones"].SetValue(Palette(instance));
            foreach (GpuBatch batch in instance.Drawn)
            {
                // Posed skinned batches skip the cull, since bounds moved only by the instance's
                // world do not take its bones into account.
                if ((instance.Bones is null || batch.Material is not SkinnedModelBasicEffectContent)
                    && !view.Intersects(Transformed(batch.Bounds, instance.World)))
                {
                    continue;
                }
                if (DrawOpaque(device, instance.Model, batch, batch.World * instance.World, frame, pass, effects, instance.Tint, instance.Emissive))
                {
                    drawn++;
                }
            }
        }
        return drawn;
    }

    /// <summary>
    /// Checks three cases in order: non-additive skinned characters, then liquids, then deferred
    /// materials. A batch matching none draws nothing and returns false, so it goes uncounted;
    /// additive skinned batches fall through to the deferred check.
    /// </summary>
    private bool DrawOpaque(GraphicsDevice device, GpuLevel source, GpuBatch batch, Matrix world, DeferredFrame frame, OpaqueKind pass, OpaqueEffects effects,
        Vector3? tint = null, float? emissive = null)
    {
        if (batch.Material is SkinnedModelBasicEffectContent character && !batch.Additive)
        {
            SkinnedDeferredMaterial.Apply(effects.Characters, character, source.TextureFor);
            // The models' own parameters.
            if (emissive is { } lit)
            {
                effects.Characters.SetValue("EmissiveAmount", lit);
            }

            if (tint is { } stained)
            {
                effects.Characters.SetValue("TintColor", stained);
            }
            Draw(device, skinned.Effect, batch);
            return true;
        }

        if (batch.Material is RenderDeferredLiquidEffectContent or LavaEffectContent)
        {
            GameEffect effect;
            FnaEffectParameters parameters;
            if (batch.Material is LavaEffectContent)
            {
                effect = lava;
                parameters = effects.Lava;
            }
            else
            {
                effect = water;
                parameters = effects.Water;
            }
            LiquidMaterial.Apply(parameters, batch.Material, world, frame.Seconds, source.TextureFor);
            var liquidReflect = batch.Material as RenderDeferredLiquidEffectContent;
            // Only water with a reflection map that resolves to a texture reflects; lava never
            // does.
            bool reflects = liquidReflect is not null && source.TextureFor(liquidReflect.ReflectionMap) is not null;
            effect.Effect.CurrentTechnique =
                effect.Effect.Techniques[LiquidMaterial.Technique(batch.Material, reflects, pass)];
            Draw(device, effect.Effect, batch);
            return true;
        }

        var deferredMaterial = batch.Deferred;
        if (deferredMaterial is null)
        {
            return false;
        }

        RenderDeferredMaterial.Apply(effects.Deferred, world, deferredMaterial, source.TextureFor);
        // Depth and shadow use deferred techniques 4 and 5; the G-buffer technique depends on the
        // material and on whether its reflection map resolves.
        int technique = pass switch
        {
            OpaqueKind.Depth => 4,
            OpaqueKind.Shadow => 5,
            _ => RenderDeferredMaterial.Technique(deferredMaterial, source.TextureFor(deferredMaterial.ReflectionMap) is not null),
        };
        deferred.Effect.CurrentTechnique = deferred.Effect.Techniques[technique];
        Draw(device, deferred.Effect, batch);
        return true;
    }

    /// <summary>The palette the shader reads — the instance's bones, padded with its world.</summary>
    private Matrix[] Palette(ModelInstance instance)
    {
        // With a 60-entry palette and 40 bones, slots 0–39 get the bones and 40–59 the instance's
        // world; null bones give all world, and more than 60 are cut to 60.
        int given = instance.Bones?.Length ?? 0;
        int count = Math.Min(given, instancePalette.Length);
        for (int i = 0; i < instancePalette.Length; i++)
        {
            instancePalette[i] = i < count ? instance.Bones![i] : instance.World;
        }
        return instancePalette;
    }

    /// <summary>The frame's moves (the parts instance), in their reusable buffer.</summary>
    private void PlaceParts(GpuLevel level, DeferredFrame frame)
    {
        // The buffer is reallocated only when the part count changes, so a steady level reuses it
        // every frame.
        if (partMoves.Length != level.PartUnrests.Count)
        {
            partMoves = new Matrix[level.PartUnrests.Count];
        }
        LevelParts.Moves(level.PartUnrests, frame.Parts, partMoves);
    }

    /// <summary>
    /// A negative or out-of-range part, such as −1, gets the identity and draws unmoved.
    /// </summary>
    private Matrix Move(GpuBatch batch)
        => batch.Part is >= 0 && batch.Part < partMoves.Length ? partMoves[batch.Part] : Matrix.Identity;

    internal static BoundingBox Transformed(BoundingBox box, Matrix world)
    {
        // The identity case returns the box unchanged and skips the corner array.
        if (world == Matrix.Identity)
        {
            return box;
        }
        Vector3[] corners = box.GetCorners();
        Vector3.Transform(corners, ref world, corners);
        // The axis-aligned box around the eight moved corners can be larger than the shape under
        // rotation; a unit cube turned 45° about Y grows to about 1.41 along X and Z.
        return BoundingBox.CreateFromPoints(corners);
    }

    /// <summary>
    /// The level's sky map, drawn as a full-target quad; it writes no depth.
    /// </summary>
    private void DrawSky(GraphicsDevice device, GpuLevel level)
    {
        var sky = level.SkyMap;
        // A level without a sky map draws no sky.
        if (sky is null)
        {
            return;
        }
        var parameters = new FnaEffectParameters(this.sky.Effect);
        parameters.SetValue("SourceTexture0", sky);
        parameters.SetValue("SourceDimensions", new Vector2(sky.Width, sky.Height));
        parameters.SetValue("Color", level.SkyColor);
        // The quad is drawn with SkyDepth, which tests less-or-equal without writing, and main's
        // size as the destination dimensions.
        quad.Draw(
            device, this.sky, BlendState.Opaque, SkyDepth,
            new Vector2(main!.Width, main!.Height));
    }

    private void DrawAdditive(
        GraphicsDevice device,
        GpuLevel level,
        Func<ExternalReference, Texture?> textures,
        IReadOnlyList<ModelInstance>? frameModels = null)
    {
        device.BlendState = AdditiveBlend;
        // DepthRead tests the additive batches against the scene's depth without writing any.
        device.DepthStencilState = DepthStencilState.DepthRead;
        var parameters = new FnaEffectParameters(additive.Effect);
        // Level batches pair with their part moves, then every model's drawn batches pair with
        // that model's world. Only additive batches with additive content inside the camera
        // frustum draw.
        foreach ((var source, var batch, var move) in level.Batches.Select(
                     b => (level, b, Move(b))).Concat(
                     (frameModels ?? []).SelectMany(m => m.Drawn.Select(b => (m.Model, b, m.World)))))
        {
            Matrix world = batch.World * move;
            if (!batch.Additive || batch.Material is not AdditiveEffectContent content
                || !frustum.Intersects(Transformed(batch.Bounds, move)))
            {
                continue;
            }
            // With texturing off, or a reference that resolves to nothing, TextureEnabled is set
            // false below.
            var texture = content.TextureEnabled ? source == level ? textures(content.Texture) : source.TextureFor(content.Texture) : null;
            parameters.SetValue("World", world);
            parameters.SetValue("TextureScale", Vector2.One);
            parameters.SetValue("TextureOffset", Vector2.Zero);
            parameters.SetValue("ColorTint", new Vector4(content.ColorTint, 1f));
            parameters.SetValue("VertexColorEnabled", content.VertexColorEnabled);
            parameters.SetValue("TextureEnabled", texture is not null);
            parameters.SetValue("Texture", texture);
            Draw(device, additive.Effect, batch);
        }
    }

    /// <summary>
    /// The deferred effect must have all four of these for highlights to draw.
    /// </summary>
    internal static readonly string[] HighlightParameters =
    [
        "World", "DiffuseColor0", "FresnelPower", "Bloat",
    ];

    /// <summary>The highlighted parts' assigned batches, in draw-list order.</summary>
    internal static IEnumerable<GpuBatch> Highlighted(IEnumerable<GpuBatch> batches, IReadOnlyList<bool> glowing)
        => batches.Where(b => b.Deferred is not null
                              && b.Part is >= 0
                              && b.Part < glowing.Count
                              && glowing[b.Part]);

    /// <summary>
    /// Highlights: the highlighted parts' batches drawn again with the deferred effect's
    /// technique 6 (a Fresnel silhouette) in white, blended over the finished scene. The pass
    /// tests depth against the scene, so parts behind geometry stay occluded.
    /// </summary>
    private void DrawHighlights(GraphicsDevice device, GpuLevel level, DeferredFrame frame)
    {
        Effect effect = deferred.Effect;
        var glowing = frame.Highlighted;
        // Checked once and cached; an effect without technique 6 or these parameters disables
        // highlights for good.
        highlightable ??= effect.Techniques.Count > 6
            && HighlightParameters.All(n => effect.Parameters[n] is not null);
        // Nothing draws unless at least one part is highlighted.
        if (glowing is null || !glowing.Contains(true) || highlightable is not true)
        {
            return;
        }

        device.BlendState = AdditiveBlend;
        device.DepthStencilState = DepthStencilState.DepthRead;
        // The rasterizer state and technique are saved here and restored at the end, so later
        // draws of the deferred effect see what they had.
        RasterizerState cull = device.RasterizerState;
        EffectTechnique standing = effect.CurrentTechnique;
        // Counter-clockwise culling applies only to the highlight draws.
        device.RasterizerState = RasterizerState.CullCounterClockwise;
        effect.CurrentTechnique = effect.Techniques[6];
        var parameters = new FnaEffectParameters(effect);
        // The color, Fresnel power and bloat are set once for every highlighted batch; only the
        // world changes per batch.
        parameters.SetValue("DiffuseColor0", Vector3.One);
        parameters.SetValue("FresnelPower", 1f);
        parameters.SetValue("Bloat", 0f);
        foreach (GpuBatch batch in Highlighted(level.Batches, glowing))
        {
            Matrix move = Move(batch);
            if (!frustum.Intersects(Transformed(batch.Bounds, move)))
            {
                continue;
            }
            parameters.SetValue("World", batch.World * move);
            Draw(device, effect, batch);
        }
        effect.CurrentTechnique = standing;
        device.RasterizerState = cull;
    }

    private static void Draw(GraphicsDevice device, Effect effect, GpuBatch batch)
    {
        // Vertices and indices are bound, then one indexed draw runs for each pass of the effect's
        // current technique, so the caller must choose the technique first.
        batch.Bind(device);
        device.Indices = batch.Indices;
        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0,
                0,
                batch.VertexCount,
                batch.StartIndex,
                batch.PrimitiveCount);
        }
    }

    private void DrawPost(GraphicsDevice device, DeferredFrame frame)
    {
        // Only the shields are collected here, and only when the spell pass exists and the frame
        // has shields to draw.
        postEffects.Clear();
        // The cast spells' shields.
        if (spells is { } shields && frame.Spells is { Shields.Count: > 0 })
        {
            shieldsPost.Spells = spells;
            shieldsPost.Pictures = frame.Spells;
            postEffects.Add(shieldsPost);
        }
        if (postEffects.Count == 0)
        {
            return;
        }
        Order(postEffects);
        Texture2D? scene = null;
        // The scene is copied only when some effect samples it; otherwise the effects get a null
        // scene and main stays bound.
        if (postEffects.Exists(e => e.ReadsScene))
        {
            UnbindTextures(device);
            device.SetRenderTarget(copy);
            Blit(device, main!);
            UnbindTextures(device);
            device.SetRenderTarget(main);
            scene = copy;
        }
        var content = new ScenePost(scene, depth!, frame.Globals);
        foreach (IScenePostEffect effect in postEffects)
        {
            effect.Draw(device, content);
        }
        // Clearing the list and the shield properties keeps this frame's spell pictures from being
        // held until the next frame.
        postEffects.Clear();
        shieldsPost.Spells = null;
        shieldsPost.Pictures = null;
    }

    /// <summary>Draw order: ascending z-index, ties keep insertion order.</summary>
    internal static void Order(List<IScenePostEffect> effects)
    {
        for (int i = 1; i < effects.Count; i++)
        {
            IScenePostEffect entry = effects[i];
            int hole = i - 1;
            while (hole >= 0 && effects[hole].ZIndex > entry.ZIndex)
            {
                effects[hole + 1] = effects[hole];
                hole--;
            }

            effects[hole + 1] = entry;
        }
    }
}
