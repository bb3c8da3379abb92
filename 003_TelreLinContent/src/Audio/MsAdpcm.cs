using System;

namespace TelreLin.Content.Audio;

/// <summary>MS-ADPCM in the block layout of the <see cref="WaveFormat.Adpcm"/> waves of a wave bank: per block,
/// each channel's coefficient index, step and two first samples, then the four-bit codes, channels interleaved.</summary>
public static class MsAdpcm
{
    /// <summary>
    /// Per channel, the header has one coefficient index byte and three 16-bit values: the step and
    /// the two first samples.
    /// </summary>
    public const int HeaderSize = 7;

    /// <summary>How many samples a block of the size bytes long per channel holds.</summary>
    public static int SamplesPerBlock(int channelBlock) => (channelBlock - HeaderSize) * 2 + 2;

    /// <summary>Encodes whole frames of interleaved samples as the <see cref="WaveFormat.Adpcm"/> form; the last block is padded with silence.</summary>
    public static byte[] Encode(System.ReadOnlySpan<short> samples, int channels, int channelBlock)
    {
        if (channels < 1 || channelBlock <= HeaderSize || samples.Length % channels != 0)
        {
            throw new System.ArgumentException("samples do not fill whole frames of the channels, or the block is too small");
        }
        int perBlock = SamplesPerBlock(channelBlock), frames = samples.Length / channels;
        // This rounds up, so 100 frames at 60 per block take 2 blocks.
        int blocks = (frames + perBlock - 1) / perBlock;
        byte[] data = new byte[blocks * channelBlock * channels];
        var column = new short[perBlock];
        var codes = new byte[channels, perBlock];
        var channelCodes = new byte[perBlock];
        for (int block = 0; block < blocks; block++)
        {
            int at = block * channelBlock * channels;
            for (int channel = 0; channel < channels; channel++)
            {
                for (int sample = 0; sample < perBlock; sample++)
                {
                    int frame = block * perBlock + sample;
                    // Frames past the end are padded with silence.
                    column[sample] = frame < frames ? samples[frame * channels + channel] : (short)0;
                }
                var (coefficient, step) = Choose(column, channelCodes);
                // channelCodes is reused for every channel, so each channel's codes are copied out
                // before the next channel is chosen.
                for (int sample = 2; sample < perBlock; sample++) { codes[channel, sample] = channelCodes[sample]; }
                data[at + channel] = (byte)coefficient;
                // The header is grouped by field: all coefficient bytes, then all steps, then
                // every channel's second sample, then every first one, in the order Decode reads
                // them.
                Write16(data, at + channels + channel * 2, step);
                Write16(data, at + channels * 3 + channel * 2, column[1]);
                Write16(data, at + channels * 5 + channel * 2, column[0]);
            }
            // codes ordered by sample, then channel, the high nibble first
            int nibble = 0, dataBytes = at + channels * 7;
            for (int sample = 2; sample < perBlock; sample++)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    // The nibbles are ORed into the zeroed array, so each byte must be written
                    // only once. The code count per block is even, so no half byte is left over.
                    data[dataBytes + nibble / 2] |= (byte)(nibble % 2 == 0 ? codes[channel, sample] << 4 : codes[channel, sample]);
                    nibble++;
                }
            }
        }
        return data;
    }

    /// <summary>
    /// These are factors in 256ths, indexed by the raw code. Small codes shrink the step by
    /// 230/256; the largest magnitudes grow it up to threefold.
    /// </summary>
    private static readonly int[] Adaptation =
    [
        230, 230, 230, 230, 307, 409, 512, 614,
        768, 614, 512, 409, 307, 230, 230, 230
    ];

    // the coefficient pairs, in 256ths, of the two samples before
    public static readonly (int Coefficient2, int Coefficient1)[] Coefficients =
    [
        (256, 0), (512, -256), (0, 0), (192, 64), (240, 0), (460, -208), (392, -232)
    ];

    /// <summary>Decodes interleaved frames; frames the blocks do not cover stay silent.</summary>
    public static short[] Decode(System.ReadOnlySpan<byte> blocks, int channels, int channelBlock, int frames)
    {
        int perBlock = SamplesPerBlock(channelBlock);
        var decoded = new short[frames * channels];
        var coefficients = new int[channels];
        var older = new int[channels];
        var newer = new int[channels];
        var step = new int[channels];
        for (int block = 0; block * channelBlock * channels < blocks.Length && block * perBlock < frames; block++)
        {
            int at = block * channelBlock * channels;
            for (int channel = 0; channel < channels; channel++)
            {
                // a coefficient index past the table is clamped to its last pair
                coefficients[channel] = System.Math.Min(blocks[at + channel], Coefficients.Length - 1);
                step[channel] = Read16(blocks, at + channels + channel * 2);
                newer[channel] = Read16(blocks, at + channels * 3 + channel * 2);
                older[channel] = Read16(blocks, at + channels * 5 + channel * 2);
            }
            int nibble = 0, dataBytes = at + channels * 7;
            // The loop stops at the frame count, so the padding of the last block is not written
            // out.
            for (int sample = 0; sample < perBlock && block * perBlock + sample < frames; sample++)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    int value;
                    if (sample < 2)
                    {
                        // the first two samples are the header's
                        value = sample == 0 ? older[channel] : newer[channel];
                    }
                    else
                    {
                        byte two = blocks[dataBytes + nibble / 2];
                        // The high nibble comes first, as Encode packs them; Step updates this
                        // channel's step and two samples in place.
                        value = Step(nibble++ % 2 == 0 ? two >> 4 : two & 0xF, Coefficients[coefficients[channel]],
                            ref step[channel], ref older[channel], ref newer[channel]);
                    }
                    decoded[(block * perBlock + sample) * channels + channel] = (short)value;
                }
            }
        }
        return decoded;
    }

    // the coefficient pair and initial step one channel's block is coded with least squared error, trying every pair
    // with a few steps estimated from the first prediction error
    private static (int Coefficient, int Step) Choose(System.ReadOnlySpan<short> channel, byte[] codes)
    {
        var coded = new byte[channel.Length];
        // Starting at the maximum makes the first candidate always win and fill codes.
        long best = long.MaxValue;
        int bestCoefficient = 0;
        int bestStep = 16;
        for (int coefficient = 0; coefficient < Coefficients.Length; coefficient++)
        {
            var (c2, c1) = Coefficients[coefficient];
            // The prediction error of the third sample seeds the step guesses. With samples 0, 100
            // and 300 and the pair (256, 0), it is 200, giving 16, 25, 50 and 100.
            int error = channel.Length > 2
                ? System.Math.Abs(channel[2] - (channel[1] * c2 + channel[0] * c1) / 256) : 0;
            foreach (int estimate in new[] { 16, error / 8, error / 4, error / 2 })
            {
                // The floor matches Step's floor of 16, and the ceiling keeps the step within the
                // 16-bit header field.
                int candidate = System.Math.Clamp(estimate, 16, 32767);
                // Passing the best cost so far lets a worse candidate stop early. Its partial cost
                // is then not below best, so its codes are never copied.
                long cost = Code(channel, Coefficients[coefficient], candidate, coded, best);
                if (cost < best)
                {
                    (best, bestCoefficient, bestStep) = (cost, coefficient, candidate);
                    coded.AsSpan().CopyTo(codes);
                }
            }
        }
        return (bestCoefficient, bestStep);
    }

    // codes one channel's block, stopping once the squared error reaches the limit
    private static long Code(System.ReadOnlySpan<short> channel, (int coefficient2, int coefficient1) coefficients,
        int step, byte[] codes, long limit)
    {
        // channel[1] is the nearer sample and goes into Step's newer place, so the encoder tracks
        // exactly the state the decoder rebuilds.
        int older = channel[1], newer = channel[0];
        long error = 0;
        for (int sample = 2; sample < channel.Length && error < limit; sample++)
        {
            int prediction = (older * coefficients.coefficient2 + newer * coefficients.coefficient1) / 256;
            // This rounds to the nearest code and clamps to the signed four-bit range.
            int difference = System.Math.Clamp((int)System.Math.Round((channel[sample] - prediction) / (double)step), -8, 7);
            // The code is stored as a two's-complement nibble: -3 becomes 13.
            codes[sample] = (byte)(difference & 0xF);
            int reconstructed = Step(codes[sample], coefficients, ref step, ref newer, ref older);
            error += (long)(channel[sample] - reconstructed) * (channel[sample] - reconstructed);
        }
        return error;
    }

    // one decoding step: the prediction from the two samples before plus the code times the step, then the step adapts
    private static int Step(int code, (int coefficient2, int coefficient1) coefficients,
        ref int step, ref int older, ref int newer)
    {
        // This sign-extends the nibble: 13 becomes -3.
        int signed = code >= 8 ? code - 16 : code;
        int value = System.Math.Clamp((newer * coefficients.coefficient2 + older * coefficients.coefficient1) / 256
            + signed * step, -32768, 32767);
        (older, newer) = (newer, value);
        // The step never falls below 16; with a step of 100, code 0 gives 89 and code 8 gives 300.
        step = System.Math.Max((short)16, (short)(Adaptation[code] * step / 256));
        return value;
    }

    private static void Write16(byte[] to, int at, int value)
    {
        to[at] = (byte)value;
        to[at + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// The value is read little-endian and signed.
    /// </summary>
    private static short Read16(System.ReadOnlySpan<byte> from, int at) => (short)(from[at] | from[at + 1] << 8);
}
