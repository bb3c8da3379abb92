using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Xna;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>The four sprite sheets the particle effect reads, made on the device.</summary>
/// <remarks>
/// Their letters are the particle effect's sheet slots, A through D in order.
/// </remarks>
public static class ParticleSheets
{
    /// <summary>The sheets, by the slot that binds them — A through D, in order.</summary>
    public static readonly string[] Assets =
        ["EffectTextures/ParticlesA", "EffectTextures/ParticlesB",
         "EffectTextures/ParticlesC", "EffectTextures/ParticlesD"];

    /// <summary>The four decoded, then four made sheets, awaited as one.</summary>
    /// <remarks>
    /// Each sheet is made on the device thread as its own task; on failure
    /// any texture already made is disposed there, so no handle outlives its
    /// load.
    /// </remarks>
    public static async Task<Texture3D[]> Load(
        ContentLoader loader,
        RenderQueue<GraphicsDevice> gpu)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(gpu);
        // Sheets A-D, each a volume texture of Color pixels.
        Texture3DContent[] sheets = Assets
            .Select(asset => loader.LoadUncached(asset).Root
                    is Texture3DContent { Format: SurfaceFormatXna31.Color } sheet
                ? sheet
                : throw new InvalidDataException(
                    $"{asset} is not a volume texture of colours"))
            .ToArray();
        // All four sheets are decoded and type-checked above before any is enqueued. A malformed
        // sheet therefore fails before the device makes anything.
        Task<Texture3D>[] created = sheets
            .Select(sheet => gpu.Enqueue(device => Create(device, sheet)))
            .ToArray();
        try
        {
            return await Task.WhenAll(created).ConfigureAwait(false);
        }
        catch
        {
            // The sheets already made have no other owner: dispose them on
            // the device thread.
            Texture3D[] made = created
                .Where(t => t.IsCompletedSuccessfully)
                .Select(t => t.Result)
                .ToArray();
            if (made.Length != 0)
            {
                // The disposal is queued, not awaited, so the original exception is rethrown
                // without waiting for it.
                gpu.Enqueue(_ => Array.ForEach(made, t => t.Dispose()));
            }
            throw;
        }
    }

    private static Texture3D Create(GraphicsDevice device, Texture3DContent sheet)
    {
        // The cube's own chain when it brought levels for every extent,
        // otherwise its first level alone.
        int levels = 1 + (int)Math.Floor(Math.Log2(Math.Max(Math.Max(sheet.Width,
            sheet.Height), Math.Max(sheet.Depth, 1))));
        // A mip chain is used only when the content holds at least a full chain. For 64×32×16 the
        // largest extent is 64, so 1 + log2 64 gives 7 levels.
        bool mipmapped = sheet.Levels.Count > 1 && sheet.Levels.Count >= levels;
        Texture3D texture = new(device, sheet.Width, sheet.Height, sheet.Depth,
            mipmapped, TextureFormats.ToFna(sheet.Format));
        try
        {
            // The texture's own level count decides how many levels are read. Content levels past
            // that count are ignored.
            int count = mipmapped ? texture.LevelCount : 1;
            for (int level = 0; level < count; level++)
            {
                byte[] pixels = TextureFormats.Pixels(sheet.Format, sheet.Levels[level]);
                // Each extent halves per level and never drops below 1. For 64×32×16, level 6 is
                // 1×1×1.
                int width = Math.Max(sheet.Width >> level, 1);
                int height = Math.Max(sheet.Height >> level, 1);
                int depth = Math.Max(sheet.Depth >> level, 1);
                // Color is four bytes a pixel, so a level must hold exactly width × height × depth
                // × 4 bytes.
                if (pixels.Length != width * height * depth * 4)
                {
                    throw new InvalidDataException(
                        $"a sprite sheet level {level} has {pixels.Length} bytes " +
                        $"for {width} × {height} × {depth} pixels");
                }
                texture.SetData(level, 0, 0, width, height, 0, depth,
                    pixels, 0, pixels.Length);
            }
            return texture;
        }
        catch
        {
            // Create runs on the device thread, so a half-filled texture is disposed there too.
            texture.Dispose();
            throw;
        }
    }
}
