namespace TelreLin.Engine.Audio;

/// <summary>
/// One playing (or prepared) instance of a sound bank's cue.
/// </summary>
/// <remarks>
/// A cue that has stopped stays stopped: it answers <see cref="IsStopped"/> and does
/// nothing more; a new one is had from the <see cref="SoundSystem"/>.
/// </remarks>
public interface ISoundCue
{
    /// <summary>The cue's name in its sound bank.</summary>
    string Name { get; }

    /// <summary>Whether it was started and has not stopped (a paused cue counts as playing).</summary>
    bool IsPlaying { get; }

    /// <summary>Whether it is paused.</summary>
    bool IsPaused { get; }

    /// <summary>Whether it was told to stop and is playing out its release.</summary>
    bool IsStopping { get; }

    /// <summary>Whether it has ended, by itself or by <see cref="Stop"/>.</summary>
    bool IsStopped { get; }

    /// <summary>Starts a prepared cue.</summary>
    void Play();

    /// <summary>Holds a playing cue where it is.</summary>
    void Pause();

    /// <summary>Lets a paused cue go on from where it was held.</summary>
    void Resume();

    /// <summary>Stops the cue: at once when <paramref name="immediate"/>, else through its release.</summary>
    void Stop(bool immediate);

    /// <summary>Sets one of the variables the cue's sounds declare; an unknown name does nothing.</summary>
    void SetVariable(string name, float value);

    /// <summary>Pans and attenuates the cue as heard at <paramref name="listener"/> from <paramref name="emitter"/>.</summary>
    void Apply3D(SoundPlace listener, SoundPlace emitter);
}
