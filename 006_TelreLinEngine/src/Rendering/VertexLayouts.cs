/*
 * Converts XNA 3.1 vertex declaration content into FNA vertex elements, either every element or
 * only those with usage index 0 and position, normal or texture-coordinate usage. Both paths pass
 * each kept element through Element. Element rejects any stream but 0 and then maps format and
 * usage through switches, throwing InvalidDataException for any value they do not list. Offsets
 * and usage indices are copied unchanged, and element order is kept.
 */
using Microsoft.Xna.Framework.Graphics;

using TelreLin.Content.Xna;

using System;
using System.IO;
using System.Linq;

namespace TelreLin.Engine.Rendering;

/// <summary>XNA's vertex declarations in FNA's terms.</summary>
public static class VertexLayouts
{
    /// <summary>Every element of the declaration.</summary>
    public static VertexElement[] Full(VertexDeclarationContent declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration, nameof(declaration));
        // An empty declaration yields an empty array. Any element that cannot be converted fails
        // the whole declaration.
        return declaration.Elements.Select(Element).ToArray();
    }

    /// <summary>Only the first position, normal and texture coordinate elements.</summary>
    public static VertexElement[] Basic(VertexDeclarationContent declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration, nameof(declaration));
        // Filtering runs before conversion, so excluded elements are never checked. An element in
        // another stream or with an unmapped format is skipped here rather than thrown on.
        // Elements are kept by usage index 0, not by being first in the list.
        return declaration.Elements
            .Where(e => e.UsageIndex == 0 &&
                        e.Usage is VertexElementUsageXna31.Position or VertexElementUsageXna31.Normal or VertexElementUsageXna31.TextureCoordinate)
            .Select(Element)
            .ToArray();
    }

    private static VertexElement Element(VertexElementContent element)
    {
        // The stream is checked before the format and usage are mapped, so an element in stream 1
        // reports its stream even when its format is also unmapped.
        if (element.Stream != 0)
        {
            throw new InvalidDataException($"vertex element in stream {element.Stream}: only one stream is supported");
        }
        return new(element.Offset, Format(element.Format), Usage(element.Usage), element.UsageIndex);
    }

    private static VertexElementFormat Format(VertexElementFormatXna31 format)
    {
        // Twelve formats map one to one by name. Any other value, including a number outside the
        // enum's members, throws.
        return format switch
        {
            VertexElementFormatXna31.Single => VertexElementFormat.Single,
            VertexElementFormatXna31.Vector2 => VertexElementFormat.Vector2,
            VertexElementFormatXna31.Vector3 => VertexElementFormat.Vector3,
            VertexElementFormatXna31.Vector4 => VertexElementFormat.Vector4,
            VertexElementFormatXna31.Color => VertexElementFormat.Color,
            VertexElementFormatXna31.Byte4 => VertexElementFormat.Byte4,
            VertexElementFormatXna31.Short2 => VertexElementFormat.Short2,
            VertexElementFormatXna31.Short4 => VertexElementFormat.Short4,
            VertexElementFormatXna31.NormalizedShort2 => VertexElementFormat.NormalizedShort2,
            VertexElementFormatXna31.NormalizedShort4 => VertexElementFormat.NormalizedShort4,
            VertexElementFormatXna31.HalfVector2 => VertexElementFormat.HalfVector2,
            VertexElementFormatXna31.HalfVector4 => VertexElementFormat.HalfVector4,
            _ => throw new InvalidDataException($"vertex format {format} has no FNA equivalent"),
        };
    }

    private static VertexElementUsage Usage(VertexElementUsageXna31 usage)
    {
        // Thirteen usages map one to one by name. Any other value throws, as with formats.
        return usage switch
        {
            VertexElementUsageXna31.Position => VertexElementUsage.Position,
            VertexElementUsageXna31.BlendWeight => VertexElementUsage.BlendWeight,
            VertexElementUsageXna31.BlendIndices => VertexElementUsage.BlendIndices,
            VertexElementUsageXna31.Normal => VertexElementUsage.Normal,
            VertexElementUsageXna31.PointSize => VertexElementUsage.PointSize,
            VertexElementUsageXna31.TextureCoordinate => VertexElementUsage.TextureCoordinate,
            VertexElementUsageXna31.Tangent => VertexElementUsage.Tangent,
            VertexElementUsageXna31.Binormal => VertexElementUsage.Binormal,
            VertexElementUsageXna31.TessellateFactor => VertexElementUsage.TessellateFactor,
            VertexElementUsageXna31.Color => VertexElementUsage.Color,
            VertexElementUsageXna31.Depth => VertexElementUsage.Depth,
            VertexElementUsageXna31.Fog => VertexElementUsage.Fog,
            VertexElementUsageXna31.Sample => VertexElementUsage.Sample,
            _ => throw new InvalidDataException($"vertex usage {usage} has no FNA equivalent"),
        };
    }
}
