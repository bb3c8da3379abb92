using System;

namespace TelreLin.Engine.Audio;

/// <summary>
/// A cue of <see cref="XactAudio"/>: FACT's cue, asked for its state as it is used and
/// destroyed once it has stopped, after which it answers as stopped.
/// </summary>
internal sealed class XactCue(XactAudio audio, nint cue, string name) : ISoundCue
{
    private nint cue = cue;

    /// <inheritdoc/>
    public string Name { get; } = name;

    /// <inheritdoc/>
    public bool IsPlaying => (State & FAudio.FACT_STATE_PLAYING) != 0;

    /// <inheritdoc/>
    public bool IsPaused => (State & FAudio.FACT_STATE_PAUSED) != 0;

    /// <inheritdoc/>
    public bool IsStopping => (State & FAudio.FACT_STATE_STOPPING) != 0;

    /// <inheritdoc/>
    public bool IsStopped => (State & FAudio.FACT_STATE_STOPPED) != 0;

    /// <summary>
    /// FACT's state bits, <see cref="FAudio.FACT_STATE_STOPPED"/> once the cue is gone; a cue seen
    /// stopped (or failing to prepare) is destroyed here.
    /// </summary>
    private uint State
    {
        get
        {
            uint state = FAudio.FACT_STATE_STOPPED;
            bool live = cue != 0 && audio.With(() =>
            {
                FAudio.FACTCue_GetState(cue, out state);
                if ((state & (FAudio.FACT_STATE_STOPPED | FAudio.FACT_STATE_PREPAREFAILED)) != 0)
                {
                    FAudio.FACTCue_Destroy(cue);
                    cue = 0;
                    state = FAudio.FACT_STATE_STOPPED;
                }
            });
            if (!live)
            {
                // The engine is gone, and the cue with it.
                cue = 0;
                state = FAudio.FACT_STATE_STOPPED;
            }

            return state;
        }
    }

    /// <inheritdoc/>
    public void Play() => Call(() => FAudio.FACTCue_Play(cue));

    /// <inheritdoc/>
    public void Pause() => Call(() => FAudio.FACTCue_Pause(cue, 1));

    /// <inheritdoc/>
    public void Resume() => Call(() => FAudio.FACTCue_Pause(cue, 0));

    /// <inheritdoc/>
    public void Stop(bool immediate)
        => Call(() => FAudio.FACTCue_Stop(cue, immediate ? FAudio.FACT_FLAG_STOP_IMMEDIATE : FAudio.FACT_FLAG_STOP_RELEASE));

    /// <inheritdoc/>
    public void SetVariable(string name, float value)
    {
        ArgumentNullException.ThrowIfNull(name);
        Call(() =>
        {
            ushort index = FAudio.FACTCue_GetVariableIndex(cue, name);
            if (index != FAudio.FACTINDEX_INVALID)
            {
                FAudio.FACTCue_SetVariable(cue, index, value);
            }
        });
    }

    /// <inheritdoc/>
    public void Apply3D(SoundPlace listener, SoundPlace emitter) => Call(() => audio.Position(cue, listener, emitter));

    /// <summary>Runs <paramref name="call"/> while the cue lives; nothing once it has stopped.</summary>
    private void Call(Action call)
    {
        if (cue != 0 && !audio.With(call))
        {
            cue = 0;
        }
    }
}
