using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Particles;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// A loaded level: every opaque batch's GPU upload, and the DDS textures they share.
/// The deferred renderer draws from <see cref="Batches"/>.
/// </summary>
public sealed class GpuLevel : IDisposable
{
    private readonly GpuBatch[] batches;
    private readonly Dictionary<string, Texture> textures;

    // The owner's asset name — what a relative texture path resolves against.
    private readonly string asset;

    // One frustum, re-pointed each frame rather than one allocated a frame.
    private readonly BoundingFrustum frustum = new(Matrix.Identity);

    /// <summary>
    /// Per part, the matrix that undoes its pose onto its rest. Empty until set.
    /// </summary>
    public IReadOnlyList<Matrix> PartUnrests { get; private init; } = Array.Empty<Matrix>();

    /// <summary>Per part, its light, by part index.</summary>
    public IReadOnlyList<PartLight> PartLights { get; private init; } = Array.Empty<PartLight>();

    /// <summary>
    /// Every particle effect the level places — none are spawned
    /// here. May be empty.
    /// </summary>
    public IReadOnlyList<PlacedEffect> Effects { get; private init; } = Array.Empty<PlacedEffect>();

    private GpuLevel(
        string asset,
        GpuBatch[] batches,
        Dictionary<string, Texture> textures,
        BoundingBox bounds,
        IReadOnlyList<string> warnings,
        DirectionalLighting sun,
        IReadOnlyList<PointLighting> pointLights,
        IReadOnlyList<SpotLighting> spotLights,
        Texture2D skyMap,
        Vector3 skyColor)
    {
        this.asset = asset;
        Sun = sun;
        PointLights = pointLights;
        SpotLights = spotLights;
        Lights = new FrameLights(pointLights, spotLights);
        SkyMap = skyMap;
        SkyColor = skyColor;
        this.batches = batches;
        this.textures = textures;
        Bounds = bounds;
        Warnings = warnings;
    }

    /// <summary>The whole level's bounds — what to frame a camera on.</summary>
    public BoundingBox Bounds { get; }

    /// <summary>The GPU uploads — one per batch, fixed once the level has uploaded.</summary>
    public IReadOnlyList<GpuBatch> Batches => batches;

    /// <summary>The level's sun.</summary>
    public DirectionalLighting Sun { get; }

    /// <summary>The level's point lights.</summary>
    public IReadOnlyList<PointLighting> PointLights { get; }

    /// <summary>The level's spot lights.</summary>
    public IReadOnlyList<SpotLighting> SpotLights { get; }

    /// <summary>The lights handed to the deferred renderer: the point and spot lights, packed.</summary>
    public FrameLights Lights { get; }

    /// <summary>
    /// The level's sky map.
    /// </summary>
    public Texture2D SkyMap { get; }

    /// <summary>The sky's flat colour.</summary>
    public Vector3 SkyColor { get; }

    /// <summary>
    /// The level's camera mesh; null when the level has none.
    /// </summary>
    public CameraMesh? CameraMesh { get; private init; }

    /// <summary>The number of batches that uploaded.</summary>
    public int BatchCount => batches.Length;

    /// <summary>Warnings gathered while loading, one per line.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>The texture a reference names, or null where the model file carries none at that path.</summary>
    public Texture? TextureFor(ExternalReference? reference)
    {
        if (reference is not null)
        {
            var key = ContentFileSystem.Combine(asset, reference.Path);

            // A path that won't combine gives a null key, treated like a missing texture.
            if (key is not null && textures.TryGetValue(key, out var texture))
            {
                return texture;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a level model, or a plain model, and uploads it: its batches, the textures they name,
    /// the sky map and, for a level, its lights, animated parts, placed effects and camera mesh.
    /// Files are read on the calling thread; every GPU object is made on <paramref name="gpu"/>'s
    /// thread, and a failure there releases what was already made.
    /// </summary>
    /// <param name="loader">Where the model and its textures are read from.</param>
    /// <param name="asset">The model's asset name, which its texture paths resolve against.</param>
    /// <param name="gpu">The graphics thread's queue.</param>
    /// <param name="sky">The scene's sky map, or null for none.</param>
    /// <param name="prepare">Applied to every batch before upload, to fit a shader's inputs.</param>
    /// <remarks>
    /// A texture that cannot be read is left out with a warning, and its batches draw untextured;
    /// a model that cannot be read fails the load.
    /// </remarks>
    public static async Task<GpuLevel> Load(ContentLoader loader, string asset, RenderQueue<GraphicsDevice> gpu,
        SkyMapSettings? sky = null, Func<LevelBatch, LevelBatch>? prepare = null)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(gpu);

        var file = loader.Load(asset);
        var level = file.Root as LevelModelContent;
        // A level brings its static geometry, its liquids and its parts' meshes; anything else
        // must be a model, which ForModel checks.
        IEnumerable<LevelBatch> read = level is null
            ? ModelMeshes.ForModel(file.Root, file.SharedResources)
            : LevelGeometry.Batches(level.Geometry)
                .Concat(LevelLiquids.Batches(level.Liquids))
                .Concat(LevelParts.Batches(level.AnimatedParts, file.SharedResources));
        var prepared = (prepare is null ? read : read.Select(prepare)).ToArray();

        // Each texture is read once, however many batches name it, under the key TextureFor looks
        // it up by.
        var warnings = new List<string>();
        var images = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A texture that failed is not tried again for the next batch naming it, so it warns once.
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in prepared.SelectMany(References))
        {
            var key = ContentFileSystem.Combine(asset, reference.Path);
            if (key is null)
            {
                warnings.Add($"{asset}: texture {reference.Path} is outside the content");
                continue;
            }

            if (!tried.Add(key))
            {
                continue;
            }

            try
            {
                var image = loader.LoadReference(asset, reference).Root;
                if (image is Texture2DContent or TextureCubeContent)
                {
                    images[key] = image;
                }
                else
                {
                    warnings.Add($"{asset}: {reference.Path} is not a texture");
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or XnbUnsupportedReaderException)
            {
                warnings.Add($"{asset}: texture {reference.Path}: {e.Message}");
            }
        }

        // The sky is a scene setting rather than part of the model, read by its own path; it joins
        // the shared textures, so the level disposes it with them.
        string? skyKey = null;
        if (sky is not null)
        {
            skyKey = ContentFileSystem.Normalize(sky.Texture);
            try
            {
                if (skyKey is null)
                {
                    warnings.Add($"sky map {sky.Texture} is outside the content");
                }
                else if (!images.ContainsKey(skyKey))
                {
                    if (loader.Load(skyKey).Root is Texture2DContent picture)
                    {
                        images[skyKey] = picture;
                    }
                    else
                    {
                        warnings.Add($"sky map {sky.Texture} is not a picture");
                    }
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or XnbUnsupportedReaderException)
            {
                warnings.Add($"sky map {sky.Texture}: {e.Message}");
            }
        }

        var textureTasks = images.ToDictionary(
            pair => pair.Key,
            pair => gpu.Enqueue(device => CreateTexture(device, pair.Value)),
            StringComparer.OrdinalIgnoreCase);
        Task<GpuBatch>[] batchTasks = [];
        try
        {
            var textures = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, task) in textureTasks)
            {
                textures[key] = await task.ConfigureAwait(false);
            }

            // A batch's diffuse is one of the shared textures, looked up as TextureFor would.
            batchTasks = prepared.Select(batch =>
            {
                var key = batch.DiffuseTexture is { } diffuse ? ContentFileSystem.Combine(asset, diffuse.Path) : null;
                var texture = key is not null ? textures.GetValueOrDefault(key) as Texture2D : null;
                return gpu.Enqueue(device => CreateBatch(device, batch, texture));
            }).ToArray();
            var batches = await Task.WhenAll(batchTasks).ConfigureAwait(false);
            var skyMap = skyKey is not null ? textures.GetValueOrDefault(skyKey) as Texture2D : null;

            var lights = level?.Lights ?? [];
            var parts = level?.AnimatedParts ?? [];
            return new GpuLevel(asset, batches, textures, LevelGeometry.FramingBounds(prepared), warnings,
                SceneLighting.Sun(lights), SceneLighting.PointLights(lights), SceneLighting.SpotLights(lights),
                skyMap, sky?.Color ?? Vector3.One)
            {
                PartUnrests = LevelParts.Rests(parts).Select(Unrest).ToArray(),
                PartLights = level is null ? [] : PartLight.Of(level),
                // The level's own effects stand where placed; its parts' ride at their rests.
                Effects = level is null
                    ? []
                    : [.. level.Effects.Select(e => PlacedEffect.At(e, Matrix.Identity)), .. LevelParts.Effects(parts)],
                CameraMesh = level?.CameraMesh is { } mesh ? new CameraMesh(mesh) : null,
            };
        }
        catch
        {
            // Whatever the graphics thread made before the failure has no owner but this load, so
            // every upload is let finish before the ones that succeeded are released.
            await Task.WhenAll(textureTasks.Values.Concat<Task>(batchTasks))
                .ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
            Release(gpu, textureTasks.Values);
            Release(gpu, batchTasks);
            throw;
        }
    }

    /// <summary>
    /// The matrix that undoes a part's pose onto its rest — the identity where the rest
    /// is not finite or would not invert.
    /// </summary>
    public static Matrix Unrest(Matrix rest) =>
        LevelParts.IsFinite(rest) && Math.Abs(rest.Determinant()) > 1e-12f
            ? Matrix.Invert(rest)
            : Matrix.Identity;

    private static IEnumerable<ExternalReference> References(LevelBatch batch)
    {
        // The diffuse may be null; every null gathered here is dropped by the final filter.
        var tracked = new List<ExternalReference?> { batch.DiffuseTexture };

        if (batch.Material is SkinnedModelBasicEffectContent skinned)
        {
            tracked.AddRange(SkinnedDeferredMaterial.References(skinned));
        }

        if (batch.Material is RenderDeferredLiquidEffectContent or LavaEffectContent)
        {
            tracked.AddRange(LiquidMaterial.References(batch.Material));
        }

        if (DeferredMaterial(batch) is { } deferred)
        {
            tracked.Add(deferred.ReflectionMap);

            foreach (var layer in new[] { deferred.Layer0, deferred.Layer1 })
            {
                tracked.AddRange([layer?.DiffuseTexture, layer?.MaterialTexture, layer?.NormalTexture]);
            }
        }

        return tracked.OfType<ExternalReference>();
    }

    /// <summary>
    /// Additive, skinned, liquid and lava batches get no deferred material.
    /// </summary>
    private static RenderDeferredEffectContent? DeferredMaterial(LevelBatch batch) =>
        batch.Additive || batch.Material is SkinnedModelBasicEffectContent or RenderDeferredLiquidEffectContent or LavaEffectContent
            ? null
            : batch.Material as RenderDeferredEffectContent
              // a batch without a deferred material draws through a stand-in built off
              // its diffuse texture and colour
              ?? RenderDeferredMaterial.StandIn(batch.HasUv ? batch.DiffuseTexture : null, batch.DiffuseColor);

    // Disposes, on the loop, whatever the tasks that succeeded created.
    private static void Release<T>(RenderQueue<GraphicsDevice> gpu, IEnumerable<Task<T>> tasks)
        where T : IDisposable
    {
        // Only successful tasks have a result to release; reading Result on a faulted or cancelled
        // one would throw.
        var created = tasks.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result).ToArray();

        if (created.Length > 0)
        {
            // Disposal runs on the render queue, not here; with nothing created, nothing is
            // queued.
            _ = gpu.Enqueue(_ => Array.ForEach(created, c => c.Dispose()));
        }
    }

    // A decoded image becomes a 2D or a cube texture.
    private static Texture CreateTexture(GraphicsDevice device, object image)
    {
        return image switch
        {
            Texture2DContent texture => CreateTexture2D(device, texture),
            TextureCubeContent cube => CreateTextureCube(device, cube),
            _ => throw new InvalidDataException("not a texture: " + image.GetType().Name),
        };
    }

    // Uploads the image's own mip chain where it is complete, else its top level alone.
    internal static Texture2D CreateTexture2D(GraphicsDevice device, Texture2DContent image)
    {
        // A chain counts as the image's own only when it has at least a full chain's levels;
        // 256×128 needs 1 + log2(256) = 9. A shorter chain would leave GPU levels unfilled, so
        // such an image uploads its top level alone.
        var hasOwnChain = image.Levels.Count > 1 && image.Levels.Count >= FullChain(Math.Max(image.Width, image.Height));
        var texture = new Texture2D(device, image.Width, image.Height, hasOwnChain, TextureFormats.ToFna(image.Format));

        try
        {
            // The count follows the texture's own levels, not the image's, so any extra image
            // levels are ignored, and indexing the image stays in range because it holds at least
            // that many.
            var levelCount = hasOwnChain ? texture.LevelCount : 1;

            for (var level = 0; level < levelCount; level++)
            {
                var pixels = TextureFormats.Pixels(image.Format, image.Levels[level]);
                texture.SetData(level, null, pixels, 0, pixels.Length);
            }

            return texture;
        }
        catch
        {
            // A failed upload disposes the half-filled texture before rethrowing, so nothing leaks
            // to the caller.
            texture.Dispose();
            throw;
        }
    }

    private static TextureCube CreateTextureCube(GraphicsDevice device, TextureCubeContent image)
    {
        // the chain is only uploaded when every face carries a complete one
        var mips = image.Faces.Min(f => f.Count);
        // Takes the fewest levels any face carries, so one short face drops the chain for all six.
        var hasChain = mips > 1 && mips >= FullChain(image.Size);
        var cube = new TextureCube(device, image.Size, hasChain, TextureFormats.ToFna(image.Format));

        try
        {
            // At most six faces upload; the index casts straight onto CubeMapFace, whose values
            // run 0 to 5.
            for (var face = 0; face < 6 && face < image.Faces.Count; face++)
            {
                var levelCount = hasChain ? cube.LevelCount : 1;

                for (var level = 0; level < levelCount; level++)
                {
                    var pixels = TextureFormats.Pixels(image.Format, image.Faces[face][level]);
                    cube.SetData((CubeMapFace)face, level, null, pixels, 0, pixels.Length);
                }
            }

            return cube;
        }
        catch
        {
            cube.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Levels down to 1×1 for the larger side: 1 gives 1, 300 gives 1 + 8 = 9. The Max keeps a zero
    /// or negative size away from log2, which would be negative infinity.
    /// </summary>
    private static int FullChain(int size) =>
        1 + (int)Math.Floor(Math.Log2(Math.Max(size, 1)));

    private static GpuBatch CreateBatch(GraphicsDevice device, LevelBatch batch, Texture2D? diffuse)
    {
        var declaration = new VertexDeclaration(batch.Stride, VertexLayouts.Full(batch.Declaration));
        VertexBuffer? vertexBuffer = null;
        IndexBuffer? indexBuffer = null;

        // The liquid's per-vertex freeze stream — null off a liquid batch.
        DynamicVertexBuffer? freeze = null;

        try
        {
            vertexBuffer = new VertexBuffer(device, declaration, batch.VertexCount, BufferUsage.WriteOnly);
            // The byte count is vertices times stride, so VertexData must hold at least that much.
            vertexBuffer.SetData(batch.VertexData, 0, batch.VertexCount * batch.Stride);

            // the element size follows the batch's index width
            var elementSize = batch.Is16BitIndices ? 2 : 4;
            // Bytes become indices: 12 bytes of 16-bit data give 6, of 32-bit data give 3;
            // trailing bytes that don't fill an element are dropped.
            var indexCount = batch.IndexData.Length / elementSize;

            indexBuffer = new IndexBuffer(device, batch.Is16BitIndices ? IndexElementSize.SixteenBits : IndexElementSize.ThirtyTwoBits, indexCount, BufferUsage.WriteOnly);
            indexBuffer.SetData(batch.IndexData, 0, indexCount * elementSize);

            var deferred = DeferredMaterial(batch);

            // A negative Liquid marks a batch that is not a liquid; only liquids get a freeze
            // stream.
            if (batch.Liquid >= 0)
            {
                freeze = new DynamicVertexBuffer(device, LevelLiquids.FreezeStream, batch.VertexCount, BufferUsage.WriteOnly);
                var level = new float[batch.VertexCount];
                // Every vertex starts at the batch's freeze start.
                Array.Fill(level, batch.FreezeStart);
                freeze.SetData(level);
            }

            // The diffuse only reaches a batch with UVs; without them it draws its flat colour.
            var gpu = new GpuBatch(vertexBuffer, indexBuffer, batch.VertexCount, batch.StartIndex, batch.PrimitiveCount, batch.Bounds, batch.World, batch.Material, deferred, batch.HasUv ? diffuse : null, batch.DiffuseColor, batch.Additive, batch.HasNormal, batch.Part)
            {
                Liquid = batch.Liquid,

                Freeze = freeze,

                // both streams, the vertices and the freeze
                Streams = freeze is null ? null :
                [
                    new VertexBufferBinding(vertexBuffer),
                    new VertexBufferBinding(freeze),
                ],
            };

            return gpu;
        }
        catch
        {
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
            freeze?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Draws every batch inside the view's frustum — opaque first, then the additive
    /// rest, read-only against depth. Returns how many batches were drawn.
    /// </summary>
    public int Draw(GraphicsDevice device, BasicEffect effect, Matrix view, Matrix projection)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(effect);

        // Culling reads this frustum, so it must be re-pointed before either pass.
        frustum.Matrix = view * projection;

        effect.View = view;
        effect.Projection = projection;

        // the level draws without backface culling, and with a wrapping sampler
        device.RasterizerState = RasterizerState.CullNone;
        device.SamplerStates[0] = SamplerState.LinearWrap;

        // Opaque goes first so its depth is written before the additive pass tests against it.
        return DrawPass(device, effect, additive: false) + DrawPass(device, effect, additive: true);
    }

    private int DrawPass(GraphicsDevice device, BasicEffect effect, bool additive)
    {
        // additive batches blend over the opaque ones, reading depth without writing it
        device.BlendState = additive ? BlendState.Additive : BlendState.Opaque;
        device.DepthStencilState = additive ? DepthStencilState.DepthRead : DepthStencilState.Default;

        var drawn = 0;

        foreach (var batch in batches)
        {
            // Each pass walks every batch and skips the other kind, as well as any batch outside
            // the frustum.
            if (batch.Additive != additive || !frustum.Intersects(batch.Bounds))
            {
                continue;
            }

            effect.World = batch.World;

            // bind each batch's own diffuse, or draw its flat colour untextured
            effect.TextureEnabled = batch.Diffuse is not null;
            effect.Texture = batch.Diffuse;
            // BasicEffect multiplies the texture by the diffuse colour, so a textured batch gets
            // white to show the texture unchanged.
            effect.DiffuseColor = batch.Diffuse is null ? batch.DiffuseColor : Vector3.One;

            // additive batches draw unlit
            effect.LightingEnabled = !additive && batch.Lit;

            batch.Bind(device);
            device.Indices = batch.Indices;

            // Apply must come after every effect parameter is set, or the draw uses the previous
            // batch's values.
            effect.CurrentTechnique.Passes[0].Apply();
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, batch.VertexCount, batch.StartIndex, batch.PrimitiveCount);
            drawn++;
        }

        return drawn;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var batch in batches)
        {
            batch.Dispose();
        }

        // Textures are shared between batches, so they are disposed once here rather than per
        // batch.
        foreach (var texture in textures.Values)
        {
            texture.Dispose();
        }
    }
}
