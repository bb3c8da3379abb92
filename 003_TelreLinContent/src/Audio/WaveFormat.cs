using System;
using System.Linq;

namespace TelreLin.Content.Audio;

/// <summary>The format tags of the waves of a wave bank, as the two low bits of their mini formats carry them.</summary>
public enum WaveFormat : byte
{
    Pcm   = 0x00,
    Xma   = 0x01,
    Adpcm = 0x02,
    Wma   = 0x03
}

/// <summary>What a wave bank carries per wave as the format: one dword of tag, channels, rate and align.</summary>
public readonly record struct MiniWaveFormat(WaveFormat Tag, int Channels, int SampleRate, int BlockAlign, bool Wide)
{
    // a bit field in the dword: the tag in the low 2 bits, then 3 bits of channels, 18 of the sample rate,
    // 8 of the block align, and the wide flag in the top bit
    public static MiniWaveFormat From(uint packed) => new(
        Tag: (WaveFormat)(packed & 0x03),
        Channels: (int)(packed >> 2 & 0x07),
        SampleRate: (int)(packed >> 5 & 0x0003FFFF),
        BlockAlign: (int)(packed >> 23 & 0xFF),
        Wide: (packed >> 31) != 0);

    /// <summary>
    /// Each field must fit its bits or packing throws rather than spill into the next field; 44100
    /// Hz fits the 18 bits, whose top is 262143.
    /// </summary>
    public uint Packed => Channels is < 0 or > 7 || SampleRate is < 0 or > 0x0003FFFF || BlockAlign is < 0 or > 0xFF
        ? throw new InvalidOperationException($"a format of {Tag}, {Channels} channels, {SampleRate} Hz and block align {BlockAlign} does not pack")
        : (uint)Tag | (uint)Channels << 2 | (uint)SampleRate << 5 | (uint)BlockAlign << 23 | (Wide ? 0x80000000u : 0);

    // for WMA, the top 3 bits of the block align index the byte rate, the low 5 the block size
    public static readonly int[] WmaBytesPerSecond = [12000, 24000, 4000, 6000, 8000, 20000, 2500];
    /// <summary>
    /// The top 3 bits give 0 to 7, but the table has 7 rates, so index 7 yields 0; a block align of
    /// 0x25 picks index 1, which is 24000.
    /// </summary>
    public int WmaByteRate => BlockAlign >> 5 < WmaBytesPerSecond.Length ? WmaBytesPerSecond[BlockAlign >> 5] : 0;

    // the byte rates allowed per channel count and sampling rate
    private static readonly (int Channels, int SampleRate, int[] Rates)[] XwmaByteRates =
    [
        (6, 48000, [16000, 24000]),
        (2, 48000, [6000, 8000, 12000, 20000, 24000]),
        (6, 44100, [16000, 24000]),
        (2, 44100, [4000, 6000, 12000, 24000]),
        (1, 44100, [4000, 6000]),
        (2, 32000, [4000, 6000]),
        (1, 32000, [2500]),
        (2, 22050, [4000]),
        (1, 22050, [2500])
    ];

    // the highest allowed rate not above the stated one, the first allowed when all are above,
    // or the stated one when the channels and sampling rate are not in the list
    public int AllowedWmaByteRate
    {
        get
        {
            var (stated, channels, rate) = (WmaByteRate, Channels, SampleRate);
            // Find returns a default tuple, whose Rates is null, when no row matches. For 2
            // channels at 44100, a stated 8000 gives 6000 and a stated 2500 gives 4000.
            var rates = System.Array.Find(XwmaByteRates,
                r => r.Channels == channels && r.SampleRate == rate).Rates;
            return rates is null ? stated
                : rates.Where(a => a <= stated).DefaultIfEmpty(rates[0]).Max();
        }
    }

    // indexes past the list give 0
    public static readonly int[] WmaBlockSizes = [929, 1487, 1280, 2230, 8917, 8192, 4459, 5945, 2304, 1536, 1485, 1008, 2731, 4096, 6827, 5462, 1280];
    public int WmaBlockSize => (BlockAlign & 0x1F) < WmaBlockSizes.Length ? WmaBlockSizes[BlockAlign & 0x1F] : 0;

    public const int AdpcmBlockBias = 22;

    /// <summary>
    /// The block align holds the per-channel block size less 22, so 36 is stored as 14; only sizes
    /// 22 to 277 pack.
    /// </summary>
    public static MiniWaveFormat Adpcm(int channels, int sampleRate, int channelBlock) =>
        new(WaveFormat.Adpcm, channels, sampleRate, channelBlock - AdpcmBlockBias, false);
}
