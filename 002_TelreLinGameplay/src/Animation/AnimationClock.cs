namespace TelreLin.Gameplay.Animation;

/// <summary>
/// Plays one clip at a time, loops it, and crossfades to the next one.
/// </summary>
/// <seealso cref="AnimationClip"/>
public sealed class AnimationClock
{
    private float speed = 1f;
    /// <summary>
    /// ClipSpeed may be negative, which runs Time backwards; Speed may not.
    /// </summary>
    private float clipSpeed = 1f;

    private AnimationClip? fadeClip;
    private bool fadeLoops;
    /// <summary>
    /// Holds at most one follow-up fade; a later mid-fade call replaces it.
    /// </summary>
    private (AnimationClip Clip, float Fade)? queued;

    /// <summary>
    /// The clip being played.
    /// </summary>
    public AnimationClip? Clip { get; private set; }

    /// <summary>
    /// The position within <see cref="Clip"/>, in seconds.
    /// </summary>
    public float Time { get; private set; }

    /// <summary>
    /// Gets or sets the playback rate; negative values clamp to zero.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> is not finite.</exception>
    public float Speed
    {
        get => speed;
        set
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Speed), value, "must be finite");
            }

            // A negative rate pauses rather than reverses, so -2 becomes 0.
            speed = MathF.Max(0f, value);
        }
    }

    /// <summary>
    /// Gets or sets a per-clip rate multiplied with <see cref="Speed"/>.
    /// </summary>
    public float ClipSpeed
    {
        get => clipSpeed;
        set
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(ClipSpeed), value, "must be finite");
            }

            clipSpeed = value;
        }
    }

    /// <summary>
    /// Whether <see cref="Clip"/> starts over at its end.
    /// </summary>
    public bool IsLooping { get; private set; }

    /// <summary>
    /// Whether the clock is advancing at all.
    /// </summary>
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Whether a non-looping clip reached its end; stays set until the next
    /// <see cref="Start"/>, <see cref="CrossFade"/> or <see cref="Stop"/>.
    /// </summary>
    public bool HasFinished { get; private set; }

    /// <summary>
    /// Whether a crossfade is running.
    /// </summary>
    public bool IsCrossFading { get; private set; }

    /// <summary>
    /// The clip a crossfade ends on.
    /// </summary>
    public AnimationClip? CrossFadeClip => IsCrossFading ? fadeClip : null;

    /// <summary>
    /// The crossfade's elapsed time, in seconds.
    /// </summary>
    public float CrossFadeTime { get; private set; }

    /// <summary>
    /// The crossfade's total length, in seconds.
    /// </summary>
    public float CrossFadeDuration { get; private set; }

    /// <summary>
    /// <see cref="Time"/> as a 0-1 fraction of the clip, or 0 with no clip.
    /// </summary>
    public float NormalizedTime => Clip is null ? 0f : Time / Clip.Duration;

    /// <summary>
    /// Plays <paramref name="clip"/> from the start; stops any crossfade and drops its queue.
    /// </summary>
    /// <param name="clip">The clip to play.</param>
    /// <param name="loop">Whether it restarts at its end.</param>
    /// <exception cref="ArgumentNullException"><paramref name="clip"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The clip duration is invalid.</exception>
    public void Start(AnimationClip clip, bool loop)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // Validation runs before any state changes, so a bad clip leaves the clock as it was.
        clip.Validate();

        Clip = clip;
        Time = 0f;
        IsLooping = loop;
        IsPlaying = true;
        HasFinished = false;
        // Ending a fade here reports no CrossfadeFinished event.
        IsCrossFading = false;
        queued = null;
    }

    /// <summary>
    /// Fades from the current clip to <paramref name="clip"/> over
    /// <paramref name="fadeTime"/> seconds.
    ///
    /// A crossfade arriving mid-fade is queued to follow the running one, and
    /// the running fade's remaining time is halved.
    /// </summary>
    /// <param name="clip">The clip to fade to.</param>
    /// <param name="fadeTime">The fade length in seconds; zero changes clip immediately.</param>
    /// <param name="loop">Whether the new clip restarts at its end.</param>
    /// <exception cref="ArgumentNullException"><paramref name="clip"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The clip duration or fade time is invalid.</exception>
    public void CrossFade(AnimationClip clip, float fadeTime, bool loop)
    {
        ArgumentNullException.ThrowIfNull(clip);
        clip.Validate();

        if (fadeTime < 0f || !float.IsFinite(fadeTime))
        {
            throw new ArgumentOutOfRangeException(nameof(fadeTime), fadeTime, "must be finite and not negative");
        }

        IsPlaying = true;
        fadeLoops = loop;

        if (IsCrossFading)
        {
            queued = (clip, fadeTime);
            // The remaining time is halved. With duration 1 and time 0.4, it becomes 0.4 + 0.6 *
            // 0.5 = 0.7.
            CrossFadeDuration = CrossFadeTime + ((CrossFadeDuration - CrossFadeTime) * 0.5f);
            return;
        }

        fadeClip = clip;
        CrossFadeDuration = fadeTime;
        CrossFadeTime = 0f;
        IsCrossFading = true;
        HasFinished = false;
    }

    /// <summary>
    /// Stops playback outright; the crossfade and queue drop too.
    /// </summary>
    public void Stop()
    {
        IsPlaying = false;
        HasFinished = false;
        IsCrossFading = false;
        queued = null;
    }

    /// <summary>
    /// Drops a queued crossfade, keeping the current one playing.
    /// </summary>
    public void ClearQueue() => queued = null;

    /// <summary>
    /// Advances the clock.
    /// </summary>
    /// <param name="dt">Elapsed time in seconds.</param>
    /// <returns>What this update crossed.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="dt"/> is negative or not finite.</exception>
    public ClockEvents Update(float dt)
    {
        if (dt < 0f || !float.IsFinite(dt))
        {
            throw new ArgumentOutOfRangeException(nameof(dt), dt, "must not be negative");
        }

        if (Clip is null && !IsCrossFading)
        {
            return ClockEvents.None;
        }

        float elapsed = dt * speed * ClipSpeed;
        // The fade advances even when IsPlaying is false.
        ClockEvents events = IsPlaying && Clip is not null ? Advance(elapsed) : ClockEvents.None;

        // The fade runs after Advance. If it completes, Start resets Time to 0, so this update's
        // progress on the old clip is discarded.
        return IsCrossFading ? events | Fade(elapsed) : events;
    }

    private ClockEvents Advance(float elapsed)
    {
        Time += elapsed;

        // Landing exactly on 0 or Duration counts as inside the clip; only passing an end acts.
        if (!(Time > Clip!.Duration) && !(Time < 0f))
        {
            return ClockEvents.None;
        }

        if (IsLooping)
        {
            // Looped is reported once, however many laps one update crossed.
            Time = Wrap(Time, Clip.Duration);
            return ClockEvents.Looped;
        }

        // Clamps to the end that was crossed: Duration going forward, 0 going backward.
        Time = Time > Clip.Duration ? Clip.Duration : 0f;

        // While fading, the last pose is held and HasFinished stays clear, because the fade will
        // replace the clip.
        if (!IsCrossFading)
        {
            IsPlaying = false;
            HasFinished = true;
        }

        // Reaching the end reports no event; only HasFinished signals it.
        return ClockEvents.None;
    }

    private static float Wrap(float time, float duration)
    {
        if (time > duration)
        {
            // An exact multiple maps to Duration, not 0. With duration 2, time 4 gives laps 1 and
            // result 2; time 5 gives laps 2 and result 1.
            float laps = MathF.Ceiling(time / duration) - 1f;
            return time - (laps * duration);
        }

        // A negative time wraps up from the end. With duration 2, -0.5 gives 1.5 and -2 gives 0.
        return time - (MathF.Floor(time / duration) * duration);
    }

    private ClockEvents Fade(float elapsed)
    {
        CrossFadeTime += MathF.Abs(elapsed);

        // The fade ends only once elapsed time has passed its length, so even a zero-length fade
        // waits for an Update with nonzero elapsed time.
        if (!(CrossFadeTime > CrossFadeDuration))
        {
            return ClockEvents.None;
        }

        IsCrossFading = false;
        CrossFadeTime = 0f;
        CrossFadeDuration = 0f;

        // Taken before Start, which drops the queue.
        var follow = queued;
        Start(fadeClip!, fadeLoops);

        // This must come after Start, which clears IsCrossFading, so the queued call begins a new
        // fade instead of being queued again.
        if (follow is { } next)
        {
            // The queued entry stores no loop flag, so it reuses fadeLoops.
            CrossFade(next.Clip, next.Fade, fadeLoops);
        }

        // Reported even when a queued fade has just begun.
        return ClockEvents.CrossfadeFinished;
    }
}
