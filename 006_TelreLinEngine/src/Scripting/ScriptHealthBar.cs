/*
 * Runs a scripted on-screen bar that is either a countdown, a count-up, a counter or a plain
 * value. Setup loads the type, range and look and clears progress. Activate shows the bar and
 * starts a timer only if no delay is pending. Update, called each frame, runs down the delay,
 * advances the timer, recomputes Shown and reports OnEnd once after the bar is done. Remove hides
 * and stops it, and Reset goes back to the default inactive HP setup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Scripting;

public sealed class ScriptHealthBar
{
    private float time;
    private float end;
    private float start;
    private float delay;
    /// <summary>
    /// True when no OnEnd is waiting to be reported.
    /// </summary>
    private bool ended = true;
    private bool ticking;
    public GenericHealthBarTypes Type { get; private set; } = default;
    public GenericHealthBarGraphics Graphics { get; private set; } = default;
    public bool IsActive { get; private set; } = false;
    public bool IsDone { get; private set; } = false;
    public int OnEnd { get; private set; } = 0;
    public HealthBarLook Look { get; private set; }
        = new(0, false, false, false, false, 16, 0, 1.1f, 0);
    public float Shown { get; private set; } = 1;

    public void Setup(GenericHealthBarTypes type, GenericHealthBarGraphics graphics, float duration, float count, float initialDelay, float shown, int onEnd, HealthBarLook look)
    {
        Type = type; Graphics = graphics;
        Look = look; delay = initialDelay; Shown = shown;
        // Ticking is cleared so a timer waits for Activate or for the delay to run out.
        IsDone = false; ticking = false;
        (start, time, end) = type switch {
            GenericHealthBarTypes.TimerDecreasing =>
                (duration, duration, 0f),
            GenericHealthBarTypes.TimerIncreasing =>
                (0, 0, duration),
            GenericHealthBarTypes.Counter =>
                (0, 0, count),
            _ =>
                (count, count, 0)
        };
        OnEnd = onEnd;
        // An onEnd of 0 means there is nothing to report.
        ended = onEnd == 0;
    }

    public void Activate()
    {
        IsActive = true;
        // The |= keeps a running timer running. Counter and HP bars never tick.
        ticking |= Type is GenericHealthBarTypes.TimerDecreasing or GenericHealthBarTypes.TimerIncreasing && delay <= 0;
    }

    public void Remove()
    {
        IsActive = false; ticking = false;
    }

    public void Reset()
    {
        Setup(GenericHealthBarTypes.HP, GenericHealthBarGraphics.Default, 0, 0, 0, 1, 0, new HealthBarLook(0, false, false, false, false, 16f, 0f, 1.1f, 0f));
        IsActive = false;
    }

    internal int Update(float dt)
    {
        if (!IsActive) {
            return 0;
        }

        // OnEnd comes one Update after IsDone is set. With a 2-second countdown and dt 1, the
        // second Update sets IsDone and the third returns OnEnd.
        var triggered = IsDone && !ended ? OnEnd : 0;
        ended |= triggered != 0;

        if (delay > 0) {
            delay -= dt;
            if (delay <= 0) {
                ticking = true;
            }
        }

        switch (Type) {
            case GenericHealthBarTypes.TimerDecreasing:
                time -= ticking ? dt : 0;
                IsDone |= ticking && time <= end;
                // For example, start 4 and time 1 give 0.25; a zero start shows 0.
                Shown = start > 0 ? Math.Max(time / start, 0) : 0;
                break;
            case GenericHealthBarTypes.TimerIncreasing:
                time += ticking ? dt : 0;
                IsDone |= ticking && time >= end;
                Shown = end > 0 ? Math.Min(time / end, 1) : 1;
                break;
            case GenericHealthBarTypes.Counter:
                // A counter's time isn't advanced here, so a count of 0 is done at once.
                Shown = end > 0 ? Math.Min(time / end, 1) : 1;
                IsDone |= time >= end;
                break;
        }

        return triggered;
    }
}

public sealed record HealthBarLook(
    int DisplayName,
    bool ShowsName,
    bool IsScaled,
    bool IsRed,
    bool HasAnimatedSprite,
    float SpriteOffsetY,
    float FadeTime,
    float Power,
    float Alpha
);
