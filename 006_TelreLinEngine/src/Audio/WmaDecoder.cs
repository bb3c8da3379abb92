namespace TelreLin.Engine.Audio;

/// <summary>
/// Decodes one wave of WMA, given as an xWMA file (<see cref="TelreLin.Content.Audio.XwmaFile"/>),
/// into 16-bit little-endian PCM samples, interleaved, at <paramref name="channels"/> and
/// <paramref name="sampleRate"/>.
/// </summary>
/// <exception cref="System.IO.InvalidDataException">The wave does not decode.</exception>
public delegate byte[] WmaDecoder(byte[] xwma, int channels, int sampleRate);
