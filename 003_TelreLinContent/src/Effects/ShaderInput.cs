using System.Buffers.Binary;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Effects;

public readonly record struct ShaderInput(VertexElementUsageXna31 Usage, int Index);

public static class ShaderBytecode
{
    /// <summary>The high word of the token that starts vertex shader bytecode.</summary>
    const uint VertexShaderTag = 0xFFFE;
    /// <summary>A comment token, whose high word is its length in dwords.</summary>
    const uint CommentOpcode = 0xFFFE;
    /// <summary>The token an instruction stream ends with.</summary>
    const uint EndToken = 0xFFFF;
    /// <summary>The opcode of a <c>dcl</c> instruction.</summary>
    const uint DeclareOpcode = 31;
    /// <summary>The register type <c>dcl</c> names when it is about an input register.</summary>
    const uint InputRegister = 1;

    /// <summary>
    /// Vertex shader bytecode starts with a version token whose high word is 0xFFFE.
    /// </summary>
    public static bool IsVertexShader(ReadOnlySpan<byte> code) =>
        code.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(code) >> 16 == VertexShaderTag;

    /// <summary>
    /// The inputs a vertex shader declares, in the order it declares them.
    /// </summary>
    public static IReadOnlyList<ShaderInput> VertexInputs(ReadOnlySpan<byte> code)
    {
        if (!IsVertexShader(code)) return [];

        var tokens = Tokens(code);
        // The instruction length nibble is only meaningful from version 2 onward. Below that it is
        // reserved and reads as zero.
        if ((tokens[0] >> 8 & 0xFF) < 2) throw new InvalidDataException("shader model 1 bytecode has no instruction lengths");

        var inputs = new List<ShaderInput>();
        for (int position = 1; position < tokens.Length;)
        {
            uint token = tokens[position];
            if (token == EndToken) return inputs;

            // Masking with EndToken keeps the 16-bit opcode.
            uint opcode = token & EndToken;
            // Comments carry a 15-bit dword length in the high word; other instructions carry a
            // 4-bit length at bits 24-27.
            int length = (token & EndToken) == CommentOpcode
                ? (int)(token >> 16 & 0x7FFF)
                : (int)(token >> 24 & 0xF);
            // The last token of this instruction must lie before the end, so the end token is
            // still to come.
            if (position + length >= tokens.Length) throw new InvalidDataException($"shader instruction at token {position} runs past the end");

            // dcl needs two following tokens; a shorter one would read past it.
            if (opcode == DeclareOpcode && length >= 2)
            {
                uint destination = tokens[position + 1], addressing = tokens[position + 2];
                // The register type is split: three bits at 28 and two more at 11.
                var type = addressing >> 28 & 0x7 | ((addressing >> 8) & 0x18);
                if (type == InputRegister)
                    inputs.Add(new((VertexElementUsageXna31)(byte)(destination & DeclareOpcode), (int)(destination >> 16 & 0xF)));
            }

            // The 1 accounts for the instruction token itself.
            position += 1 + length;
        }

        throw new InvalidDataException("shader bytecode has no end token");
    }

    static uint[] Tokens(ReadOnlySpan<byte> code)
    {
        // Trailing bytes beyond a multiple of 4 are dropped.
        var tokens = new uint[code.Length / 4];
        for (int i = 0; i < tokens.Length; i++) tokens[i] = BinaryPrimitives.ReadUInt32LittleEndian(code[(i * 4)..]);
        return tokens;
    }
}
