using System.Buffers.Binary;

namespace TelreLin.Content.Effects;

/// <summary>
/// The preshader expressions inside compiled shader bytecode.
/// </summary>
/// <remarks>
/// The preshader is a comment token (<c>0xFFFE</c>) with <c>"PRES"</c> as its type. Its expressions
/// are comments of their own, typed <c>"FXLC"</c>, inside that comment's span.
/// </remarks>
public static class Preshader
{
    const uint Comment = 0xFFFE;
    /// <summary>
    /// The words are "PRES" and "FXLC" read as little-endian.
    /// </summary>
    const uint Pres = 0x53455250;
    const uint Fxlc = 0x434C5846;
    /// <summary>
    /// The operand kind that marks a temporary register.
    /// </summary>
    const uint TempKind = 7;
    /// <summary>The opcode of an expression's <c>mov</c>.</summary>
    const uint Mov = 0x1000;
    /// <summary>A comment token's count is 15 bits — <c>(D3DSI_COMMENTSIZE_MASK &gt;&gt; _SHIFT)</c>.</summary>
    const int MaxCommentLength = 0x7FFF;
    /// <summary>
    /// Capping the index keeps the int cast non-negative and the Align(+1) below overflow.
    /// </summary>
    const uint MaxTempIndex = 4096;

    /// <summary>Every <c>fxlc</c> expression in the preshader of a vertex or pixel shader.</summary>
    public static IReadOnlyList<byte[]> Find(byte[] shader) => [.. FxlcBlocks(shader).Select(b => shader.AsSpan(b.At + 8, 4 * b.Length - 4).ToArray())];

    /// <summary>The number of instructions in an expression.</summary>
    public static int InstructionCount(ReadOnlySpan<byte> fxlc) => (int)U32(fxlc, 0);

    /// <summary>The temps covered by the highest temp index any operand uses, rounded up to four, and the temps the destinations need.</summary>
    public static (int AtLeast, int Needed) TempUsage(ReadOnlySpan<byte> fxlc)
    {
        // With no temp operands, Align(-1 + 1) gives 0 temps covered.
        int highestStart = -1, needed = 0;
        Walk(fxlc, (elements, operands) =>
        {
            foreach (var (kind, index) in operands)
                if (kind == TempKind)
                {
                    if (index > MaxTempIndex) throw new InvalidDataException($"preshader temp index {index}");
                    highestStart = Math.Max(highestStart, (int)index);
                }
            // The destination is always the last operand, after the sources. Example: destination
            // temp 5 written with 4 elements needs 9 temps.
            var (destKind, destIndex) = operands[^1];
            if (destKind == TempKind) needed = Math.Max(needed, (int)destIndex + elements);
        });
        // Example: a highest temp index of 5 covers Align(6) = 8 temps.
        return (Fx2Effect.Align(highestStart + 1), needed);
    }

    /// <summary>
    /// Appends, to every expression whose destinations need more temporaries than its operand
    /// indices cover, a <c>mov</c> on the last needed temporary, returning the widened shader and
    /// how many blocks were widened.
    /// </summary>
    public static (byte[] Shader, int Widened) Widen(byte[] shader)
    {
        var current = shader;
        int widened = 0;

        // Last block first, so the offsets of everything before it stay valid.
        foreach (var block in FxlcBlocksWithParent(shader).AsEnumerable().Reverse())
        {
            var (start, length, headerAt) = block;
            // The block's length counts dwords after the comment token, tag included, so the
            // expression is 4 * length - 4 bytes starting 8 bytes in.
            var fxlc = current.AsSpan(start + 8, 4 * length - 4);
            var (atLeast, needed) = TempUsage(fxlc);
            // Only blocks whose destinations reach past the covered temps are changed.
            if (needed <= atLeast) continue;

            // A one-component mov whose source and destination are the same temporary.
            uint[] appended =
            [
                Mov << 16 | 1,                          // mov, one component
                1,                                      // one source
                0,                                      // no modifiers
                TempKind,                               // a temporary
                (uint)(needed - 1),                     // the last one needed
                0,
                TempKind,
                (uint)(needed - 1),
            ];
            // The parent comment's length field is 15 bits; adding 8 dwords past 0x7FFF would
            // corrupt it.
            if (((int)U32(current, headerAt) >> 16 & MaxCommentLength) + appended.Length > MaxCommentLength)
                throw new InvalidDataException("preshader too large to widen");

            // The mov goes straight after the last instruction, so any data after the instructions
            // in the block shifts down intact.
            int end = start + 8 + InstructionsEnd(fxlc);
            var result = new byte[current.Length + appended.Length * 4];
            current.AsSpan(0, end).CopyTo(result);
            for (int i = 0; i < appended.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(end + 4 * i), appended[i]);
            current.AsSpan(end).CopyTo(result.AsSpan(end + 4 * appended.Length));

            // The instruction count and the block's length.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(start + 8), U32(fxlc, 0) + 1);
            // Addition binds tighter than the shift, so this stores (length + 8) << 16 with the
            // comment opcode.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(start), (uint)(length + appended.Length << 16 | 0xFFFE));

            // And the length of the preshader comment around it.
            int widerFx = ((int)U32(result, headerAt) >>> 16 & MaxCommentLength);
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(headerAt), (uint)(widerFx + appended.Length << 16 | 0xFFFE));

            current = result;
            widened++;
        }

        return (current, widened);
    }

    static IEnumerable<(int At, int Length)> FxlcBlocks(byte[] shader) =>
        FxlcBlocksWithParent(shader).Select(b => (b.At, b.Length));

    // Every fxlc block inside a preshader comment, with the position of that comment.
    static List<(int At, int Length, int ParentAt)> FxlcBlocksWithParent(byte[] shader)
    {
        var result = new List<(int, int, int)>();
        // The scan starts after the version token and covers only the comments that lead the
        // shader; the first non-comment token ends it.
        for (int token = 4; token + 8 <= shader.Length && (U32(shader, token) & 0xFFFF) == Comment; token += 4 + 4 * CommentLength(shader, token))
        {
            if (U32(shader, token + 4) != Pres) continue;

            int preshaderEnd = token + 4 + 4 * CommentLength(shader, token);
            // The first child starts 12 bytes past the preshader token, after its tag and one more
            // word.
            for (int child = token + 12; child + 8 <= preshaderEnd && (U32(shader, child) & 0xFFFF) == Comment;
                 child += 4 + 4 * CommentLength(shader, child))
            {
                int length = CommentLength(shader, child);
                // At least the tag and the instruction count, within the preshader.
                if (length < 2 || child + 4 + 4 * length > preshaderEnd) throw new InvalidDataException("malformed preshader block");
                if (U32(shader, child + 4) == Fxlc) result.Add((child, length, token));
            }
        }
        return result;
    }

    static int CommentLength(ReadOnlySpan<byte> shader, int position)
    {
        int length = (int)(U32(shader, position) >>> 16 & 0x7FFF);
        if (position + 4L + 4 * length > shader.Length)
            throw new InvalidDataException("shader comment runs past the end of the shader");
        return length;
    }

    static int InstructionsEnd(ReadOnlySpan<byte> fxlc)
    {
        int end = 4;
        Walk(fxlc, (_, _) => { }, done: position => end = position);
        return end;
    }

    /// <summary>
    /// Walks an expression's instructions, bounds-checking every token.
    /// </summary>
    static void Walk(ReadOnlySpan<byte> fxlc, Action<int, (uint Kind, uint Index)[]> visit, Action<int>? done = null)
    {
        uint instructions = U32(fxlc, 0);
        int position = 4;
        for (uint i = 0; i < instructions; i++)
        {
            uint operation = U32(fxlc, position), sources = U32(fxlc, position + 4);
            position += 8;
            // The source limit bounds the operand array allocation.
            if (sources > 16) throw new InvalidDataException($"preshader instruction with {sources} sources");

            var operands = new (uint Kind, uint Index)[sources + 1];
            for (int j = 0; j < operands.Length; j++)
            {
                uint modifiers = U32(fxlc, position);
                operands[j] = (U32(fxlc, position + 4), U32(fxlc, position + 8));
                position += 12;
                // Comparing against the remaining bytes divided by 8 avoids overflowing modifiers
                // * 8.
                if (modifiers > (uint)(fxlc.Length - position) / 8) throw new InvalidDataException("preshader operand runs past the end of its block");
                position += (int)modifiers * 8;
            }

            // The low byte of the operation is its element count; the widening mov sets it to 1.
            visit((int)operation & 0xFF, operands);
        }
        done?.Invoke(position);
    }

    static uint U32(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 4L > data.Length) throw new InvalidDataException("preshader data truncated");
        return BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    }
}
