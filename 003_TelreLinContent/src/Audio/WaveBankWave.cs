namespace TelreLin.Content.Audio;

/// <summary>
/// One finished wave for wavebank writing: sample data in the format's own bytes, as they go out on disk.
/// </summary>
/// <param name="Name">An entry name, carried in the bank's name table.</param>
public sealed record WaveBankWave(int Flags, int Duration, MiniWaveFormat Format, byte[] Data, int LoopStart, int LoopLength, string? Name);
