using System.Buffers.Binary;
using TelreLin.Content;
using TelreLin.Content.Effects;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using Xunit;

namespace TelreLin.Tests.Content;

public class EffectTests
{
    /// <summary>
    /// A compiled fx_2_0 effect: a shared float "Scale" and a sampler "Diffuse" whose AddressU is
    /// Border, one technique with one pass of two render states (2, which FNA lacks, and 0), and a
    /// vertex shader bound to the second state.
    /// </summary>
    private static byte[] Effect()
    {
        uint[] blob =
        [
            0,                                                  // 0: nothing (offset 0 is "no name")
            (uint)Fx2ParameterType.Float, (uint)Fx2ParameterClass.Scalar, 20, 0,     // 4: Scale's record
            6, Word("Scal"), Word("e\0\0\0"),                   // 20: "Scale"
            (uint)Fx2ParameterType.Sampler2D, (uint)Fx2ParameterClass.Object, 48, 0, // 32: Diffuse's record
            8, Word("Diff"), Word("use\0"),                     // 48: "Diffuse"
            1, EffectPatcher.SamplerAddressU, 0, 0, 80,         // 60: one sampler state, value at 80
            EffectPatcher.AddressBorder,                        // 80
            1, 2,                                               // 84, 88: the two render state values
            2, 1, 0, 0,                                         // 92: the tables: 2 parameters, 1 technique
            4, 0, Fx2Parameter.SharedFlag, 0,                   // Scale: shared, no annotations
            32, 60, 0, 0,                                       // Diffuse: its sampler states at 60
            0, 0, 1,                                            // the technique: one pass
            0, 0, 2,                                            // the pass: two states
            2, 0, 0, 84,
            0, 0, 0, 88,
            0, 1,                                               // no objects, one resource
            0, 0, 0, 1, 0, 8, 0xFFFE0200, 0x0000FFFF,           // vs_2_0, bound to state 1
        ];
        byte[] effect = new byte[8 + blob.Length * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(effect, Fx2Effect.Tag);
        BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(4), 92);
        for (int i = 0; i < blob.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(8 + 4 * i), blob[i]);
        return effect;
    }

    private static uint Word(string four) => BinaryPrimitives.ReadUInt32LittleEndian(System.Text.Encoding.Latin1.GetBytes(four));

    [Fact]
    public void EffectXnbDeclaresItsParametersAndPatchesToWhatFnaRuns()
    {
        var xnb = new XnbWriter();
        byte[] effect = Effect();
        xnb.Id(xnb.Reader("Microsoft.Xna.Framework.Content.EffectReader")).UInt((uint)effect.Length).Bytes(effect);
        using var folder = new ContentFolder().Write("Shaders/Fx/Water.xnb", xnb.Uncompressed());
        var loaded = (EffectContent)new ContentLoader(folder.Files, XnbReaderRegistry.Magicka).Load("Shaders/Fx/Water").Root!;

        Fx2Effect parsed = Fx2Effect.Parse(loaded.Bytecode);
        Assert.Equal([("Scale", true, Fx2ParameterType.Float), ("Diffuse", false, Fx2ParameterType.Sampler2D)],
            parsed.Parameters.Select(p => (p.Name, p.IsShared, p.Type)));
        Assert.Equal([2, 0], parsed.Passes.Single().States.Select(s => s.Operation));

        EffectPatchResult patched = EffectPatcher.Patch(loaded.Bytecode);

        Assert.Equal((1, 1, 0), (patched.RemovedStates, patched.ChangedSamplerStates, patched.WidenedPreshaders));
        Fx2Effect rewritten = Fx2Effect.Parse(patched.Bytecode);
        Assert.Equal([(0, 2u)], rewritten.Passes.Single().States.Select(s => (s.Operation, s.Value)));
        Assert.Equal(EffectPatcher.AddressClamp, rewritten.SamplerStates.Single().Value);
        Fx2Resource shader = rewritten.Resources.Single();
        Assert.Equal((0, true), (shader.State, ShaderBytecode.IsVertexShader(shader.Code)));
        Assert.Equal(parsed.Parameters, rewritten.Parameters);
        // Nothing is left to change, so a second patch returns its input as it is.
        Assert.Same(patched.Bytecode, EffectPatcher.Patch(patched.Bytecode).Bytecode);
    }

    [Fact]
    public void MalformedEffectsAreRefused()
    {
        byte[] effect = Effect();
        Assert.Equal("not an fx_2_0 effect", Assert.Throws<InvalidDataException>(() => Fx2Effect.Parse(effect.AsSpan(4))).Message);
        Assert.Contains("unparsed bytes", Assert.Throws<InvalidDataException>(() => Fx2Effect.Parse([.. effect, 0, 0, 0, 0])).Message);
        // The shader bound to the state FNA lacks has nowhere to go.
        BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(effect.Length - 20), 0);
        Assert.Contains("removed state 0", Assert.Throws<InvalidDataException>(() => EffectPatcher.Patch(effect)).Message);
    }
}
