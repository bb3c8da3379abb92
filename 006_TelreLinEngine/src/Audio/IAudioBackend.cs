using System;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Audio;

/// <summary>
/// What plays the game's sounds for a <see cref="SoundSystem"/>: the game's XACT
/// files through <see cref="XactAudio"/>, or nothing at all through
/// <see cref="SilentAudio"/>.
/// </summary>
public interface IAudioBackend : IDisposable
{
    /// <summary>
    /// Whether the sound bank <paramref name="bank"/> was opened, so that its cues can be had.
    /// </summary>
    bool IsLoaded(SoundBanks bank);

    /// <summary>
    /// A new cue of the sound bank, prepared but not yet playing; null when the bank is
    /// not loaded or holds no cue of that name.
    /// </summary>
    ISoundCue? GetCue(SoundBanks bank, string name);

    /// <summary>
    /// Sets one of the global variables the sound designer's settings declare; a name they
    /// do not declare does nothing.
    /// </summary>
    void SetGlobal(string name, float value);

    /// <summary>
    /// Sets the volume of a sound category (1 as designed, 0 silent); a category the
    /// settings do not declare does nothing.
    /// </summary>
    void SetVolume(string category, float volume);

    /// <summary>
    /// Lets the backend do its periodic work (cues that ended, fades); called once a tick.
    /// </summary>
    void Update();
}
