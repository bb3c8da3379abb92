/*
 * Turns a liquid's loaded render content into a Liquid. It chooses water or lava from the effect's
 * type, reads each vertex's position as three little-endian floats from the interleaved vertex
 * buffer, then reads the triangle indices at 16 or 32 bits and swaps the last two of each
 * triangle. Absent buffers or declaration, or a zero vertex or triangle count, give null, while
 * data that overruns its buffers throws.
 */
namespace TelreLin.Engine.Physics;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;
using TelreLin.Content.Magicka;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Gameplay.Liquids;

/// <summary>
/// Builds a level's liquid surfaces from their loaded content.
/// </summary>
public static class LiquidSheets
{
    /// <summary>
    /// A <see cref="Liquid"/> from a liquid's loaded content, or <c>null</c> when it lacks
    /// buffers, a declaration or geometry.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// <paramref name="content"/>'s effect is neither water nor lava, or its vertices or indices
    /// are malformed.
    /// </exception>
    public static Liquid From(LiquidContent content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // The effect is checked before the buffers, so an unknown or missing effect throws even
        // when the content would otherwise return null.
        var kind = content.Effect switch
        {
            RenderDeferredLiquidEffectContent => LiquidKind.Water,
            LavaEffectContent => LiquidKind.Lava,
            var other => throw new InvalidDataException(
                $"a liquid's effect is {other?.GetType().Name ?? "missing"}, neither water nor lava"),
        };

        var buffer = content.VertexBuffer;
        var indices = content.IndexBuffer;
        if (buffer is null || indices is null ||
            content.Declaration is null ||
            content.NumVertices <= 0 ||
            content.PrimitiveCount <= 0)
        {
            return null;
        }

        // Only usage Position index 0 holds a vertex's position.
        var element = content.Declaration.Elements.FirstOrDefault(
            e => e.Usage == VertexElementUsageXna31.Position && e.UsageIndex == 0)
            ?? throw new InvalidDataException("a liquid's vertices have no position");

        var stride = content.VertexStride;
        // The position's three floats take 12 bytes, so Offset + 12 <= stride keeps every read
        // inside its vertex's slot. The long product guards against int overflow; for example, 100
        // vertices at stride 24 need 2400 bytes.
        if (stride <= 0 || ((long)content.NumVertices * stride) > buffer.Data.Length ||
            element.Offset + 12 > stride)
        {
            throw new InvalidDataException(
                $"a liquid's {content.NumVertices} vertices do not fit its buffer");
        }

        var data = buffer.Data.AsSpan();
        var vertices = new Vector3[content.NumVertices];
        for (var v = 0; v < vertices.Length; v++)
        {
            // Vertex v's position starts at v * stride + Offset; for example, vertex 2 at stride
            // 24 and offset 0 starts at byte 48.
            var at = data.Slice((v * stride) + element.Offset);
            vertices[v] = new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(at),
                BinaryPrimitives.ReadSingleLittleEndian(at[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(at[8..]));
        }

        var width = indices.Is16Bit ? 2 : 4;
        // Each triangle takes three indices; for example, 10 triangles at 16 bits need 30 indices,
        // or 60 bytes.
        var count = content.PrimitiveCount * 3;
        if ((long)count * width > indices.Data.Length)
        {
            throw new InvalidDataException(
                $"a liquid's {content.PrimitiveCount} triangles do not fit its indices");
        }

        var triangles = new int[count];
        for (var i = 0; i < count; i++)
        {
            var at = indices.Data.AsSpan(i * width);
            // Reading 16-bit indices as unsigned keeps values above 32767 positive.
            triangles[i] = indices.Is16Bit
                ? BinaryPrimitives.ReadUInt16LittleEndian(at)
                : BinaryPrimitives.ReadInt32LittleEndian(at);
        }

        // The winding is reversed.
        for (var i = 0; i < count; i += 3)
        {
            (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
        }

        return new Liquid(kind, vertices, triangles, content.HasCollision, content.Freezable, content.AutoFreeze);
    }
}
