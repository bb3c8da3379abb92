using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Audio;

/// <summary>
/// For headless use and tests; plays back nothing.
/// </summary>
public sealed class SilentAudio : IAudioBackend
{
    /// <summary>
    /// Every bank reads as unloaded and every cue lookup gives null, so callers must handle both.
    /// </summary>
    public bool IsLoaded(SoundBanks bank) => false;
    public ISoundCue? GetCue(SoundBanks bank, string name) => null;
    public void SetGlobal(string name, float value) { }
    public void SetVolume(string category, float volume) { }
    public void Update() { }
    public void Dispose() { }
}
