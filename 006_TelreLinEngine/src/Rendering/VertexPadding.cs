namespace TelreLin.Engine.Rendering;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelreLin.Content.Effects;
using TelreLin.Content.Xna;

/// <summary>
/// Fills a batch's stream-0 attributes the effect reads but the batch does not supply.
/// </summary>
public static class VertexPadding
{
    /// <summary>
    /// The batch's declaration and vertices with every input it lacks appended, at the format
    /// and the constant <see cref="Probe"/> gives it.
    /// </summary>
    public static LevelBatch Complete(LevelBatch batch, IReadOnlyList<ShaderInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(inputs);

        // Inputs match on usage and usage index only, so an element counts as present whatever its
        // stream or offset.
        var present = batch.Declaration.Elements.Select(
            e => new ShaderInput(e.Usage, e.UsageIndex)).ToHashSet();
        // Distinct makes an input listed twice get appended once.
        var missing = inputs.Where(i => !present.Contains(i)).Distinct().ToArray();

        // When nothing is missing, the same batch instance comes back with no copy made.
        return missing.Length == 0
            ? batch
            : AppendAll(batch, [.. missing.Select(input => (input, Default(input.Usage)))]);
    }

    /// <summary>
    /// The batch with one input appended at <paramref name="format"/>, every vertex holding
    /// <paramref name="value"/>.
    /// </summary>
    public static LevelBatch Append(LevelBatch batch, ShaderInput input, VertexElementFormatXna31 format, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(value);

        return AppendAll(batch, [(input, (format, value))]);
    }

    /// <summary>
    /// A declaration holding every distinct input at its default format, and one vertex of
    /// their default constants.
    /// </summary>
    public static (VertexDeclarationContent Declaration, byte[] Vertices) Probe(IReadOnlyList<ShaderInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var elements = new List<VertexElementContent>();
        var constants = new List<byte>();

        foreach (var input in inputs.Distinct())
        {
            var (format, value) = Default(input.Usage);

            // Offsets run back to back from 0 in first-seen order. For example, Normal then Color
            // puts Color at offset 12, and the vertex is 16 bytes.
            elements.Add(new VertexElementContent(0, constants.Count, format, 0, input.Usage, input.Index));
            constants.AddRange(value);
        }

        return (
            new VertexDeclarationContent(elements),
            [.. constants]);
    }

    private static LevelBatch AppendAll(
        LevelBatch batch,
        IReadOnlyList<(ShaderInput Input, (VertexElementFormatXna31 Format, byte[] Value) Element)> elements)
    {
        // New elements start at the batch's stride, so a stride shorter than the declaration would
        // place them over declared bytes.
        if (batch.Stride < batch.Declaration.Stride)
        {
            throw new InvalidDataException(
                $"vertex stride {batch.Stride} is shorter than its declaration ({batch.Declaration.Stride} bytes)");
        }

        var added = new List<VertexElementContent>();
        var constants = new List<byte>();

        foreach (var (input, (format, value)) in elements)
        {
            // Appended elements follow the whole old stride, keeping any bytes past the
            // declaration. For example, stride 24 missing Color and Normal gives Color at 24,
            // Normal at 28, and a new stride of 44.
            added.Add(new VertexElementContent(0, batch.Stride + constants.Count, format, 0, input.Usage, input.Index));
            constants.AddRange(value);
        }

        var stride = batch.Stride + constants.Count;
        var vertexData = new byte[batch.VertexCount * stride];
        var constantData = constants.ToArray();

        // VertexData must hold at least VertexCount × Stride bytes, or the slice throws.
        for (var i = 0; i < batch.VertexCount; i++)
        {
            batch.VertexData.AsSpan(i * batch.Stride, batch.Stride)
                .CopyTo(vertexData.AsSpan(i * stride));
            // Every vertex gets the same constant tail after its own unchanged bytes.
            constantData.CopyTo(vertexData.AsSpan(i * stride + batch.Stride));
        }

        return batch with
        {
            VertexData = vertexData,
            Stride = stride,
            Declaration = new VertexDeclarationContent([.. batch.Declaration.Elements, .. added]),
        };
    }

    /// <summary>
    /// The format and constant each usage gets where its batch lacks one.
    /// </summary>
    private static (VertexElementFormatXna31 Format, byte[] Value) Default(VertexElementUsageXna31 usage) => usage switch
    {
        VertexElementUsageXna31.Color => (VertexElementFormatXna31.Color, [255, 255, 255, 255]),
        VertexElementUsageXna31.Normal => (VertexElementFormatXna31.Vector3, Floats(0f, 1f, 0f)),
        VertexElementUsageXna31.Tangent or VertexElementUsageXna31.Binormal =>
            (VertexElementFormatXna31.Vector3, Floats(1f, 0f, 0f)),
        VertexElementUsageXna31.BlendWeight => (VertexElementFormatXna31.Vector4, Floats(1f, 0f, 0f, 0f)),
        VertexElementUsageXna31.BlendIndices => (VertexElementFormatXna31.Byte4, new byte[4]),

        _ => (VertexElementFormatXna31.Vector4, Floats(0f, 0f, 0f, 0f)),
    };

    /// <summary>
    /// BitConverter writes each float in the machine's byte order.
    /// </summary>
    private static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
}
