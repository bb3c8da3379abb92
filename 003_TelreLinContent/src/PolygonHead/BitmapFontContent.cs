/*
 * Decodes Polygon Head's custom XNB payloads into immutable content records: deferred, liquid,
 * lava, additive and skinned effects, BiTree models and bitmap fonts. Each reader pulls its fields
 * from an XnbContentReader in a fixed order that must match the writer exactly, since nothing on
 * disk labels a field. The All table maps each writer's type-reader name to its function.
 * Variable-length parts are guarded: counts go through ReadCount with a per-element byte size,
 * BiTree nesting stops at MaxTreeDepth, and BiTree counts must be non-negative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;

namespace TelreLin.Content.PolygonHead;

/// <summary>
/// The bitmap font: line height, baseline, fallback glyph, texture, glyph atlas and kerning pairs.
/// </summary>
public sealed record BitmapFontContent(
    int LineHeight,
    int BaseLine,
    Rune DefaultCharacter,
    ContentRef<Texture2DContent> Texture,
    IReadOnlyList<GlyphContent> Glyphs,
    IReadOnlyList<KerningPair> Kerning);

/// <summary>One glyph's placement in the atlas.</summary>
public sealed record GlyphContent(
    Rune Character,
    int X,
    int Y,
    int Width,
    int Height,
    int AdvanceWidth,
    int LeftSideBearing,
    bool ForceWhite);

/// <summary>
/// Read as two UTF-8 characters followed by a 32-bit amount.
/// </summary>
public readonly record struct KerningPair(Rune First, Rune Second, int Amount);

/// <summary>
/// Type readers for Polygon Head's own writers.
/// </summary>
internal static class PolygonHeadReaders
{
    /// <summary>
    /// ReadTreeNode throws when depth reaches 32, so a root at depth 0 allows depths 0 through 31.
    /// Malformed nesting then fails with InvalidDataException instead of recursing without limit.
    /// </summary>
    private const int MaxTreeDepth = 32;

    /// <summary>Node size on disk: 2 counts + 6 floats + 2 child-presence flags.</summary>
    private const int TreeNodeSize = 4 + 4 + 6 * 4 + 1 + 1;

    /// <summary>
    /// The bottom layer is always present. The top layer follows only when a presence flag is set.
    /// </summary>
    private static RenderDeferredEffectContent ReadRenderDeferred(XnbContentReader r)
    {
        float alpha = r.ReadSingle();
        float sharpness = r.ReadSingle();
        bool vertexColorEnabled = r.ReadBoolean();
        bool useMaterialTextureForReflectiveness = r.ReadBoolean();
        ExternalReference reflectionMap = r.ReadExternalReference();
        RenderDeferredLayer bottom = ReadLayer(r);
        // A false flag means no top-layer bytes follow, so the next object starts right here.
        RenderDeferredLayer? top = r.ReadBoolean() ? ReadLayer(r) : null;
        return new RenderDeferredEffectContent(alpha, sharpness, vertexColorEnabled, useMaterialTextureForReflectiveness, reflectionMap, bottom, top);
    }

    /// <summary>11 properties in write order.</summary>
    private static RenderDeferredLayer ReadLayer(XnbContentReader r) => new(
        r.ReadBoolean(),
        r.ReadBoolean(),
        r.ReadVector3(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadExternalReference());

    /// <summary>
    /// C# evaluates arguments left to right, so the order of the constructor arguments is the
    /// on-disk field order. Reordering the parameters silently changes the file format.
    /// </summary>
    private static RenderDeferredLiquidEffectContent ReadLiquid(XnbContentReader r) => new(
        r.ReadExternalReference(),
        r.ReadSingle(),
        r.ReadVector2(),
        r.ReadVector2(),
        r.ReadSingle(),
        r.ReadVector3(),
        r.ReadVector3(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadSingle(),
        r.ReadVector3(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference());

    /// <summary>
    /// As in ReadLiquid, argument order is read order: 18 values, with external references
    /// interleaved between floats and vectors.
    /// </summary>
    private static LavaEffectContent ReadLava(XnbContentReader r) => new(
        r.ReadSingle(),
        r.ReadVector2(),
        r.ReadVector2(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadVector3(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference());

    /// <summary>
    /// The shortest effect layout: a vector, two flags, then one external reference.
    /// </summary>
    private static AdditiveEffectContent ReadAdditive(XnbContentReader r) => new(
        r.ReadVector3(),
        r.ReadBoolean(),
        r.ReadBoolean(),
        r.ReadExternalReference());

    /// <summary>
    /// A colour vector and four floats come first, then five external references, all in write
    /// order.
    /// </summary>
    private static SkinnedModelDeferredNormalMappedEffectContent ReadSkinnedNormalMapped(XnbContentReader r) => new(
        r.ReadVector3(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadSingle(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadExternalReference(),
        r.ReadExternalReference());

    /// <summary>
    /// Reads a list of roots. Each root holds its render flags, its vertex and index data and an
    /// effect object, then a recursive tree of index ranges with bounding boxes.
    /// </summary>
    private static BiTreeModelContent ReadBiTree(XnbContentReader r)
    {
        // The per-root size is TreeNodeSize (34) + 26 = 60. The 26 covers two 1-byte flags, three
        // 4-byte floats and two 4-byte ints (22), plus one byte for each of the four objects that
        // follow.
        BiTreeRootContent[] roots = new BiTreeRootContent[r.ReadCount(TreeNodeSize + 26)];
        for (int i = 0; i < roots.Length; i++)
        {
            bool visible = r.ReadBoolean();
            bool castShadows = r.ReadBoolean();
            float sway = r.ReadSingle();
            float entityInfluence = r.ReadSingle();
            float groundLevel = r.ReadSingle();
            int vertexCount = ReadNonNegative(r, "vertex count");
            int vertexStride = ReadNonNegative(r, "vertex stride");
            VertexDeclarationContent? vertexDeclaration = r.ReadObject<VertexDeclarationContent>();
            VertexBufferContent? vertexBuffer = r.ReadObject<VertexBufferContent>();
            IndexBufferContent? indexBuffer = r.ReadObject<IndexBufferContent>();
            // Read untyped, so any registered reader's result can serve as the root's effect.
            object? effect = r.ReadObject();
            // The root starts at depth 0, so the depth limit counts from here.
            BiTreeNodeContent root = ReadTreeNode(r, 0);
            roots[i] = new BiTreeRootContent(visible, castShadows, sway, entityInfluence, groundLevel, vertexCount, vertexStride, vertexDeclaration, vertexBuffer, indexBuffer, effect, root);
        }
        return new BiTreeModelContent(roots);
    }

    private static BiTreeNodeContent ReadTreeNode(XnbContentReader r, int depth)
    {
        if (depth >= MaxTreeDepth)
        {
            throw new InvalidDataException($"BiTree deeper than {MaxTreeDepth}");
        }
        int primitiveCount = ReadNonNegative(r, "primitive count");
        int startIndex = ReadNonNegative(r, "start index");
        // Six floats, which is the bounds share of TreeNodeSize.
        Microsoft.Xna.Framework.BoundingBox bounds = r.ReadBoundingBox();
        // The negative subtree is read completely before the positive presence flag, which gives a
        // pre-order layout on disk.
        BiTreeNodeContent? negative = r.ReadBoolean() ? ReadTreeNode(r, depth + 1) : null;
        BiTreeNodeContent? positive = r.ReadBoolean() ? ReadTreeNode(r, depth + 1) : null;
        return new BiTreeNodeContent(primitiveCount, startIndex, bounds, negative, positive);
    }

    private static BitmapFontContent ReadBitmapFont(XnbContentReader r)
    {
        int lineHeight = r.ReadInt32();
        int baseLine = r.ReadInt32();
        // ReadUtf8Char yields a Rune, so characters outside the Basic Multilingual Plane fit in
        // one value.
        Rune defaultCharacter = r.ReadUtf8Char();
        ContentRef<Texture2DContent> texture = r.ReadContentRef<Texture2DContent>();
        // 26 is the smallest glyph size: a 1-byte UTF-8 character, six 4-byte ints and a 1-byte
        // flag.
        GlyphContent[] glyphs = new GlyphContent[r.ReadCount(26)];
        for (int i = 0; i < glyphs.Length; i++)
        {
            glyphs[i] = new GlyphContent(r.ReadUtf8Char(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean());
        }
        // 2 * 3 = 6 is the smallest kerning entry: two 1-byte characters plus a 4-byte amount.
        KerningPair[] kerning = new KerningPair[r.ReadCount(2 * 3)];
        for (int i = 0; i < kerning.Length; i++)
        {
            kerning[i] = new KerningPair(r.ReadUtf8Char(), r.ReadUtf8Char(), r.ReadInt32());
        }
        return new BitmapFontContent(lineHeight, baseLine, defaultCharacter, texture, glyphs, kerning);
    }

    /// <summary>
    /// Used by the BiTree readers for counts and offsets, so the error message names BiTree.
    /// </summary>
    private static int ReadNonNegative(XnbContentReader r, string what)
    {
        int value = r.ReadInt32();
        return value < 0 ? throw new InvalidDataException($"negative BiTree {what} {value}") : value;
    }

    /// <summary>Type-name keyed set for <see cref="TelreLin.Content.Xnb.XnbFile.Read"/>.</summary>
    public static IReadOnlyDictionary<string, XnbTypeReaderFunc> All { get; } = new Dictionary<string, XnbTypeReaderFunc>
    {
        ["RenderDeferredEffectReader"] = ReadRenderDeferred,
        ["RenderDeferredLiquidEffectReader"] = ReadLiquid,
        ["LavaEffectReader"] = ReadLava,
        ["AdditiveEffectReader"] = ReadAdditive,
        ["SkinnedModelDeferredNormalMappedEffectReader"] = ReadSkinnedNormalMapped,
        ["BiTreeModelReader"] = ReadBiTree,
        ["BitmapFontReader"] = ReadBitmapFont,
    };
}
