namespace TelreLin.Content.Audio;

/// <summary>
/// A wavebank entry's format, on its tag (the <see cref="MiniWaveFormat.Tag"/> of the packed form): how a wave's
/// samples are stored.
/// </summary>
public enum WaveFormat : byte {
	/// <summary>Raw PCM.</summary>
	Pcm = 0,

	/// <summary>XMA.</summary>
	Xma = 1,

	/// <summary>ADPCM.</summary>
	Adpcm = 2,

	/// <summary>WMA, wrapped in a minimal XWMA header to be played.</summary>
	Wma = 3,
}
