/*
 * Turns a level's liquid meshes into LevelBatch draw records for water and lava. Batches drops
 * liquids that lack buffers, a declaration, vertices, triangles or a water or lava effect. It
 * validates each remaining liquid with Check before Bounds reads vertex positions from the raw
 * bytes, then fills the batch from the effect's colour and texture. The overload taking a world
 * matrix runs the same pass and moves every batch and its bounds into that instance's space. Key
 * folds a part number and a per-part index into one integer.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.Magicka;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>Liquids are stored per part with local indices. Include the part so two parts can each
/// have their first liquid.</summary>
public static class LevelLiquids
{
    /// <summary>
    /// Parts are offset by thousands: part 0, index 2 gives 1002 and part 1, index 0 gives 2000; a
    /// negative part returns the index unchanged.
    /// </summary>
    public static int Key(int part, int index) => part >= 0 ? (part + 1) * 1000 + index : index;

    public static IReadOnlyList<LevelBatch> Batches(IEnumerable<LiquidContent> liquids)
    {
        ArgumentNullException.ThrowIfNull(liquids);
        var batches = new List<LevelBatch>();
        // Starts at -1 and rises for every liquid, skipped ones included, so a batch's Liquid
        // value is its position in the input sequence, not in the returned list.
        int which = -1;
        foreach (var liquid in liquids)
        {
            which++;
            if (liquid.VertexBuffer is null || liquid.IndexBuffer is null || liquid.Declaration is null
                || liquid.NumVertices <= 0 || liquid.PrimitiveCount <= 0
                || liquid.Effect is not (RenderDeferredLiquidEffectContent or LavaEffectContent)) continue;

            // Must run before Bounds, which reads vertex bytes without checking buffer sizes
            // itself.
            Check(liquid);
            // Water takes its reflection map and bottom colour, lava its tone map and rock colour;
            // the fallback arm cannot be reached after the filter above.
            var (reflection, tint) = liquid.Effect switch
            {
                RenderDeferredLiquidEffectContent water => (water.ReflectionMap, water.BottomColor),
                LavaEffectContent lava => (lava.ToneMap, lava.RockColor),
                _ => (null, Vector3.One),
            };
            var vertexElements = VertexLayouts.Basic(liquid.Declaration);
            var batch = new LevelBatch(
                VertexData: liquid.VertexBuffer.Data,
                Stride: liquid.VertexStride,
                VertexCount: liquid.NumVertices,
                Declaration: liquid.Declaration,
                IndexData: liquid.IndexBuffer.Data,
                Is16BitIndices: liquid.IndexBuffer.Is16Bit,
                StartIndex: 0,
                PrimitiveCount: liquid.PrimitiveCount,
                Bounds: Bounds(liquid),
                DiffuseTexture: reflection,
                DiffuseColor: tint,
                Additive: false,
                HasUv: vertexElements.Any(e => e.VertexElementUsage == VertexElementUsage.TextureCoordinate),
                HasNormal: vertexElements.Any(e => e.VertexElementUsage == VertexElementUsage.Normal))
            {
                Material = liquid.Effect,
                Liquid = liquid.Declaration.Elements.Any(e =>
                    e.Usage == VertexElementUsageXna31.TextureCoordinate && e.UsageIndex == 1) ? which : -1,
                FreezeStart = liquid.AutoFreeze ? 1 : 0,
            };
            batches.Add(batch);
        }
        return batches;
    }

    /// <summary>
    /// Each batch is copied with a with expression, so the batches from the first overload keep
    /// their local bounds; the new Bounds encloses the eight transformed corners.
    /// </summary>
    public static IReadOnlyList<LevelBatch> Batches(IEnumerable<LiquidContent> liquids, Matrix world)
    {
        // The per mesh solids use the instance world. So do the liquids.
        return [.. Batches(liquids).Select(b => b with
        {
            World = world,
            Bounds = Transform(b.Bounds, world),
        })];
    }

    /// <summary>
    /// Transforms all eight corners and boxes them, so under rotation the result can be larger than
    /// a box fitted to the transformed vertices.
    /// </summary>
    private static BoundingBox Transform(BoundingBox box, Matrix world)
        => BoundingBox.CreateFromPoints(box.GetCorners().Select(c => Vector3.Transform(c, world)));

    private static BoundingBox Bounds(LiquidContent liquid)
    {
        // Uses the first Position element stored as Vector3; a position in any other format counts
        // as missing.
        var position = liquid.Declaration!.Elements
            .FirstOrDefault(e => e.Usage == VertexElementUsageXna31.Position && e.Format == VertexElementFormatXna31.Vector3)
            ?? throw new InvalidDataException("a liquid has no position");
        var data = liquid.VertexBuffer!.Data;
        return BoundingBox.CreateFromPoints(Enumerable.Range(0, liquid.NumVertices).Select(v =>
        {
            // Vertex v starts at v * stride; with stride 24 and offset 0, vertex 3 has x at byte
            // 72, y at 76 and z at 80.
            int at = v * liquid.VertexStride + position.Offset;
            return new Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4),
                BitConverter.ToSingle(data, at + 8));
        }));
    }

    private static void Check(LiquidContent liquid)
    {
        // Bytes per index: 2 for 16-bit buffers, 4 otherwise.
        int index = liquid.IndexBuffer!.Is16Bit ? 2 : 4;
        // Products are taken in long so large counts cannot wrap; 10 triangles of 16-bit indices
        // need 10 * 3 * 2 = 60 bytes.
        if (liquid.PrimitiveCount * 3L * index > liquid.IndexBuffer.Data.Length)
            throw new InvalidDataException(
                $"a liquid draws {liquid.PrimitiveCount} triangles from {liquid.IndexBuffer.Data.Length / index} indices");
        // The stride may exceed the declaration's stride but not fall short of it, and all
        // NumVertices vertices must fit in the buffer.
        if (liquid.NumVertices * (long)liquid.VertexStride > liquid.VertexBuffer!.Data.Length
            || liquid.VertexStride < liquid.Declaration!.Stride)
            throw new InvalidDataException(
                $"a liquid has {liquid.NumVertices} vertices of {liquid.VertexStride} bytes in {liquid.VertexBuffer.Data.Length} bytes");
        // Only the bytes the draw uses are passed on; the first check keeps this int product
        // within the buffer length, so it cannot overflow.
        ModelMeshes.CheckIndices(liquid.IndexBuffer.Data[..(liquid.PrimitiveCount * 3 * index)],
            liquid.IndexBuffer.Is16Bit, liquid.NumVertices, "a liquid");
    }

    /// <summary>
    /// A stream of one float per vertex at offset 0, tagged as the second colour usage (usage index
    /// 1).
    /// </summary>
    public static readonly VertexDeclaration FreezeStream = new(new VertexElement(0, VertexElementFormat.Single,
        VertexElementUsage.Color, 1));
}
