/*
 * Builds and draws a 3D book scene: a room, a book, two page stacks and any number of turning
 * sheets, all drawn with one skinned-model effect. Load prepares the effect from patched bytecode
 * while the four models and two post shaders load concurrently, then checks the effect's
 * techniques and parameters on the render queue before constructing the pass. Each Draw first
 * renders depth from the light into a square single-channel map with the shadow technique. It then
 * renders the lit scene into a multisampled offscreen target that samples that map, and
 * post-processes the target onto the backbuffer. Both passes share one effect and its parameters,
 * so every pass resets the technique, matrices and map bindings it depends on.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Effects;
using TelreLin.Content.Xna;
using TelreLin.Content.XnAnimation;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Paints a <see cref="BookPicture"/>: the room, the book, its page stack and the
/// turning sheets, drawn with the animated-model effect. A shadow map is rendered
/// from the light first, and the lit scene is then post-processed onto the backbuffer.
/// </summary>
public sealed class BookPass : IDisposable
{
    /// <summary>The enclosing room.</summary>
    public const string Room = "UI/ToM/background_mesh";
    /// <summary>The book the pages live in.</summary>
    public const string Book = "UI/ToM/tome";
    /// <summary>The page stack.</summary>
    public const string Stack = "UI/ToM/page";
    /// <summary>A turning sheet.</summary>
    public const string Sheet = "UI/ToM/page_flip";
    /// <summary>
    /// Shared by the shadow pass and the lit pass, which each select their own technique on it
    /// before drawing.
    /// </summary>
    private readonly GameEffect effect;
    /// <summary>
    /// All named parameter writes go through this wrapper, built over the same effect in the
    /// constructor.
    /// </summary>
    private readonly FnaEffectParameters parameters;
    private readonly GpuLevel room;
    private readonly GpuLevel book;
    private readonly GpuLevel stack;
    private readonly GpuLevel sheet;
    private readonly PostPass post;
    private readonly FullscreenQuad quad;
    /// <summary>
    /// Null until the first Draw, then recreated whenever the requested width or height differs
    /// from its size.
    /// </summary>
    private RenderTarget2D? scene;
    /// <summary>
    /// Created on the first shadow pass at a fixed ShadowSize square and kept until Dispose.
    /// </summary>
    private RenderTarget2D? shadow;
    /// <summary>
    /// A one-matrix identity palette for the room, which is drawn unposed in both passes.
    /// </summary>
    private readonly Matrix[] still = [Matrix.Identity];

    /// <summary>One side of the shadow map.</summary>
    public const int ShadowSize = 1024;
    /// <summary>The sampler slot the shadow map is read from.</summary>
    public const int ShadowSlot = 3;
    /// <summary>The light's field of view.</summary>
    public const float ShadowFieldOfView = 1.885f;
    /// <summary>Where the light looks.</summary>
    public static readonly Vector3 ShadowAim = new(-2.0f, 0.0f, 2.5f);

    private BookPass(GameEffect effect, GpuLevel room, GpuLevel book, GpuLevel stack,
        GpuLevel sheet, PostPass post, FullscreenQuad quad)
    {
        this.effect = effect;
        this.room = room;
        this.book = book;
        this.stack = stack;
        this.sheet = sheet;
        this.post = post;
        this.quad = quad;
        parameters = new FnaEffectParameters(effect.Effect);

        effect.Effect.CurrentTechnique = effect.Effect.Techniques["AnimatedModelNonDeffered"];
    }

    /// <summary>
    /// Builds the pass: the effect, all four models, and the two fullscreen shaders,
    /// together. Resources already made are disposed on the render thread if any part fails.
    /// </summary>
    public static async Task<BookPass> Load(
        ShaderLibrary shaders,
        RenderQueue<GraphicsDevice> gpu,
        ContentLoader loader)
    {
        ArgumentNullException.ThrowIfNull(shaders);
        ArgumentNullException.ThrowIfNull(gpu);
        ArgumentNullException.ThrowIfNull(loader);

        // The patched bytecode, rather than the raw file, feeds the program, its shared-parameter
        // list and the vertex inputs that models are padded against.
        byte[] xnb = XnAnimationEffect.Read(XnAnimationEffect.PathIn(loader.Files.Root));
        byte[] bytecode = EffectPatcher.Patch(xnb).Bytecode;
        var program = new ShaderProgram("XNAnimation/AnimatedModelNonDeffered", bytecode,
            Fx2Effect.Parse(bytecode).Parameters
                .Where(p => p.IsShared)
                .Select(p => p.Name)
                .ToArray());
        IReadOnlyList<ShaderInput> inputs = EffectInputs.Read(bytecode);
        // Created through the render queue because an Effect needs the graphics device.
        Task<GameEffect> effectTask = gpu.Enqueue(device => new GameEffect(
            program,
            new Effect(device, program.Bytecode)));
        // The array order Room, Book, Stack, Sheet fixes the indices 0 to 3 used when the pass is
        // constructed. Each batch first gains any missing tangent or binormal and is then
        // completed against the shader's inputs.
        Task<GpuLevel>[] modelTasks = new[] { Room, Book, Stack, Sheet }
            .Select(asset => GpuLevel.Load(loader, asset, gpu, null,
                batch => VertexPadding.Complete(Unframed(batch), inputs)))
            .ToArray();
        Task<GameEffect>[] postTasks =
        [
            shaders.Load("FilterEffect"),
            shaders.Load("BloomEffect"),
        ];
        try
        {
            // WhenAll finishes only after every task has ended, so in the catch block each task's
            // IsCompletedSuccessfully is final.
            await Task.WhenAll([effectTask, ..modelTasks, ..postTasks]).ConfigureAwait(false);
            return await gpu.Enqueue(device =>
            {
                // The constructor and both draw passes look techniques up by name, so a missing
                // one is rejected here instead of failing mid-frame.
                if (effectTask.Result.Effect.Techniques["AnimatedModelNonDeffered"] == null
                    || effectTask.Result.Effect.Techniques["AnimatedModelShadow"] == null)
                {
                    throw new InvalidDataException(
                        "the book's effect lacks AnimatedModelNonDeffered or AnimatedModelShadow");
                }
                // Checks the effect against Parameters, the full list of names this pass writes.
                EffectChecks.Require(effectTask.Result, Parameters);
                // Filter shader first and bloom shader second, matching the order they were loaded
                // in.
                var post = new PostPass(postTasks[0].Result, postTasks[1].Result, null);
                return new BookPass(effectTask.Result, modelTasks[0].Result,
                    modelTasks[1].Result, modelTasks[2].Result, modelTasks[3].Result,
                    post, new FullscreenQuad(device));
            }).ConfigureAwait(false);
        }
        catch
        {
            // the successful tasks own graphics resources and are disposed on the
            // thread that created them
            var made = new List<IDisposable>(
                modelTasks.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result));
            if (effectTask.IsCompletedSuccessfully) made.Add(effectTask.Result);
            // The disposal is queued without being awaited, and the bare throw rethrows the
            // original exception.
            gpu.Enqueue(_ => { foreach (var m in made) m.Dispose(); });
            throw;
        }
    }

    /// <summary>
    /// Appends a zeroed TANGENT and BINORMAL element to a batch whose declaration
    /// lacks one, so every batch frames the streams the shader declares.
    /// </summary>
    internal static LevelBatch Unframed(LevelBatch batch)
    {
        // Only usage index 0 is checked. A batch with position, normal and texture coordinates
        // gains two Vector3 elements, while one that already has a tangent gains only a binormal.
        foreach (VertexElementUsageXna31 usage in new[] { VertexElementUsageXna31.Tangent, VertexElementUsageXna31.Binormal })
        {
            if (!batch.Declaration.Elements.Any(e => e.Usage == usage && e.UsageIndex == 0))
            {
                // Twelve zero bytes are the three floats of one Vector3 element.
                batch = VertexPadding.Append(batch, new ShaderInput(usage, 0),
                    VertexElementFormatXna31.Vector3, new byte[12]);
            }
        }
        return batch;
    }

    /// <summary>
    /// Paints one frame: the shadow map, then the models on a full-size offscreen
    /// target, post-processed onto the backbuffer.
    /// </summary>
    public void Draw(GraphicsDevice device, BookPicture picture, Texture2D? pages,
        int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(pages);

        // Resizing from 1280x720 to 1920x1080, for example, disposes the old target and creates a
        // 4-sample one with a 24-bit depth and 8-bit stencil buffer.
        if (scene == null || scene.Width != width || scene.Height != height)
        {
            scene?.Dispose();
            scene = new RenderTarget2D(device, width, height, false,
                SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 4,
                RenderTargetUsage.DiscardContents);
        }

        // Computed once per frame so the matrix that renders the map is the same one the lit pass
        // uses to look it up.
        Matrix lightViewProjection = LightViewProjection(picture.Light);
        // The shadow pass leaves the render target unbound and changes the technique,
        // ViewProjection and map bindings, so everything from here on must set them again.
        DrawShadows(device, picture, pages, lightViewProjection);

        device.SetRenderTarget(scene);
        device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil,
            Color.Black, 1.0f, 0);
        device.DepthStencilState = DepthStencilState.Default;
        device.RasterizerState = RasterizerState.CullCounterClockwise;
        effect.Effect.CurrentTechnique = effect.Effect.Techniques["AnimatedModelNonDeffered"];

        parameters.SetValue("View", picture.View);
        parameters.SetValue("Projection", picture.Projection);
        // Under this library's row-vector convention, View is applied before Projection.
        parameters.SetValue("ViewProjection", picture.View * picture.Projection);
        parameters.SetValue("CameraPosition", picture.Camera);
        parameters.SetValue("LightPosition", picture.Light);
        parameters.SetValue("LightAmbientColor", picture.Ambient);
        parameters.SetValue("LightDiffuseColor", picture.Diffuse);
        parameters.SetValue("LightSpecularColor", picture.Specular);
        parameters.SetValue("LightViewProjection", lightViewProjection);
        parameters.SetValue("NormalPower0", 1.0f);
        // One texel of the map: 1 / 1024.
        parameters.SetValue("ShadowMapScale", 1.0f / ShadowSize);
        parameters.SetValue("shadowMapEnabled", true);
        // By this point the shadow pass has already created the map.
        parameters.SetValue("shadowMap", shadow);
        // The map's slot gets point sampling, while the Samplers helper sets slots 0 to 2 only.
        device.SamplerStates[ShadowSlot] = SamplerState.PointClamp;
        Samplers(device, SamplerState.LinearWrap);

        // The room is optional in the lit pass, yet the shadow pass always draws it.
        if (picture.Room)
        {
            Draw(device, room, still, BlendState.NonPremultiplied, null);
        }

        Draw(device, book, picture.Book, BlendState.Opaque, null);

        // Page textures are clamped, whereas the room and book before this use wrapping.
        Samplers(device, SamplerState.LinearClamp);
        // Both stacks share one model and differ only by their bone palettes. The pages texture
        // replaces each material's diffuse map.
        Draw(device, stack, picture.Right, BlendState.NonPremultiplied, pages);
        Draw(device, stack, picture.Left, BlendState.NonPremultiplied, pages);

        // The count is capped by the array length. With SheetCount 5 and 3 sheets, for example,
        // three are drawn.
        for (int i = 0; i < Math.Min(picture.SheetCount, picture.Sheets.Length); i++)
        {
            Draw(device, sheet, picture.Sheets[i], BlendState.NonPremultiplied, pages);
        }

        device.SetRenderTarget(null);
        // Clears texture slots 0 to 3, including the shadow map, before the post pass reads the
        // scene target.
        for (int i = 0; i <= ShadowSlot; i++) device.Textures[i] = null;
        post.Draw(device, quad, scene, PostProcessing.Default, null, default(TransitionPicture));
        // Leaves depth testing and culling off for whatever is drawn after this pass.
        device.DepthStencilState = DepthStencilState.None;
        device.RasterizerState = RasterizerState.CullNone;
    }

    /// <summary>The light's view matrix times its projection, the map's own basis.</summary>
    public static Matrix LightViewProjection(Vector3 light) =>
        Matrix.CreateLookAt(light, ShadowAim, Vector3.Up)
        * Matrix.CreatePerspectiveFieldOfView(ShadowFieldOfView, 1.0f, 1.0f, 15.0f);

    private void DrawShadows(GraphicsDevice device, BookPicture picture, Texture2D? pages,
        Matrix lightViewProjection)
    {
        shadow ??= new RenderTarget2D(device, ShadowSize, ShadowSize, false,
            SurfaceFormat.Single, DepthFormat.Depth24);
        device.SetRenderTarget(shadow);
        // Clearing to one makes texels that no caster covers read as the farthest depth.
        device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Vector4.One, 1.0f, 0);
        device.DepthStencilState = LessEqual;
        device.RasterizerState = RasterizerState.CullCounterClockwise;
        effect.Effect.CurrentTechnique = effect.Effect.Techniques["AnimatedModelShadow"];
        parameters.SetValue("ViewProjection", lightViewProjection);
        // the map is the target here, so the pass must not sample it
        parameters.SetValue("shadowMap", null);
        parameters.SetValue("shadowMapEnabled", false);
        // The lit pass never sets bloat, so it keeps this zero there too.
        parameters.SetValue("bloat", 0.0f);
        Samplers(device, SamplerState.LinearClamp);
        // Casters are drawn opaque in the order sheets, stacks, book, then room.
        for (int i = 0; i < Math.Min(picture.SheetCount, picture.Sheets.Length); i++)
        {
            Draw(device, sheet, picture.Sheets[i], BlendState.Opaque, pages);
        }

        Draw(device, stack, picture.Right, BlendState.Opaque, pages);
        Draw(device, stack, picture.Left, BlendState.Opaque, pages);

        Samplers(device, SamplerState.LinearWrap);
        Draw(device, book, picture.Book, BlendState.Opaque, null);
        Draw(device, room, still, BlendState.Opaque, null);
        // Unbinding the map here lets the lit pass sample it.
        device.SetRenderTarget(null);
    }

    private void Draw(GraphicsDevice device, GpuLevel model, Matrix[] palette,
        BlendState blend, Texture2D? pages)
    {
        device.BlendState = blend;
        // Each call replaces the palette, so the same model can be drawn repeatedly with different
        // poses.
        effect.Effect.Parameters["matBones"].SetValue(palette);
        foreach (GpuBatch batch in model.Batches)
        {
            // Only batches with this material type are drawn. All other batches are skipped.
            if (batch.Material is not SkinnedModelBasicEffectContent material)
            {
                // other materials are not drawn by this pass
                continue;
            }

            parameters.SetValue("DiffuseColor", material.DiffuseColor);
            parameters.SetValue("SpecularAmount", material.SpecularAmount);
            parameters.SetValue("SpecularPower", material.SpecularPower);
            // True exactly when a pages texture is passed, which happens for stacks and sheets but
            // not for the book or room.
            parameters.SetValue("diffuseIsHDR", pages != null);
            // A supplied pages texture overrides the diffuse map even when the material disables
            // its own.
            Map("diffuseMap0", "diffuseMap0Enabled", pages ?? Texture(model, material.DiffuseMap0Enabled, material.DiffuseMap0));
            Map("specularMap0", "specularMapEnabled", Texture(model, material.SpecularMapEnabled, material.SpecularMap));
            Map("normalMap0", "normalMapEnabled", Texture(model, material.NormalMapEnabled, material.NormalMap));
            device.SetVertexBuffer(batch.Vertices);
            device.Indices = batch.Indices;
            foreach (EffectPass pass in effect.Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Uses a base vertex of 0, and each batch's own start index and primitive count
                // select its triangles.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0,
                    0, batch.VertexCount, batch.StartIndex, batch.PrimitiveCount);
            }
        }
    }

    private static void Samplers(GraphicsDevice device, SamplerState state)
    {
        // Stops before ShadowSlot, so the shadow map's point sampler survives every switch between
        // wrap and clamp.
        for (int i = 0; i < ShadowSlot; i++) device.SamplerStates[i] = state;
    }

    /// <summary>The model's texture for a map, or none when the material disables it.</summary>
    private static Texture? Texture(GpuLevel model, bool enabled, ContentRef<Texture2DContent> map)
        => enabled ? model.TextureFor(map.External) : null;

    /// <summary>Binds a map and sets its enabled flag to whether one is bound.</summary>
    private void Map(string name, string flag, Texture? texture)
    {
        // The flag follows the binding, so passing no texture also disables the map in the shader.
        parameters.SetValue(name, texture);
        parameters.SetValue(flag, texture != null);
    }

    /// <summary>
    /// The two targets may never have been created, hence the null checks. Every object handed to
    /// the constructor is released along with them.
    /// </summary>
    public void Dispose()
    {
        scene?.Dispose();
        shadow?.Dispose();
        post.Dispose();
        quad.Dispose();
        room.Dispose();
        book.Dispose();
        stack.Dispose();
        sheet.Dispose();
        effect.Dispose();
    }

    /// <summary>The effect parameters this pass sets, required when the pass is built.</summary>
    internal static readonly string[] Parameters =
    [
        "View", "Projection", "ViewProjection", "CameraPosition", "LightPosition",
        "LightAmbientColor", "LightDiffuseColor", "LightSpecularColor",
        "LightViewProjection", "NormalPower0", "ShadowMapScale",
        "shadowMapEnabled", "bloat", "matBones", "DiffuseColor", "SpecularAmount",
        "SpecularPower", "diffuseIsHDR", "diffuseMap0", "diffuseMap0Enabled",
        "specularMap0", "specularMapEnabled", "normalMap0", "normalMapEnabled", "shadowMap",
    ];

    // Depth test and write with a less-equal comparison.
    private static readonly DepthStencilState LessEqual = new()
    {
        DepthBufferEnable = true,
        DepthBufferWriteEnable = true,
        DepthBufferFunction = CompareFunction.LessEqual,
    };
}
