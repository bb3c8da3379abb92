using System;

namespace TelreLin.Engine.Threading;

/// <summary>
/// Cuts the time that passes into whole steps of a fixed length, so that a
/// simulation advances by the same amount each tick however unevenly it is
/// woken. <see cref="LogicLoop{TFrame}"/> asks it how many ticks are due.
/// </summary>
/// <remarks>
/// Time that does not fill a step is carried over to the next
/// <see cref="Advance"/>, and <see cref="Alpha"/> says how far into the next
/// step it reaches. When more steps are due than the most it runs at once (the
/// thread was held up, or a debugger stopped it), the clock catches up by that
/// many and drops the rest of the whole steps, keeping only the part of a step
/// left over: the simulation then runs slow for a moment instead of spending
/// ever longer catching up.
/// </remarks>
public sealed class FixedStepClock
{
    private readonly int maxSteps;
    private double carried;

    /// <summary>
    /// A clock of <paramref name="ticksPerSecond"/> steps a second that runs
    /// at most <paramref name="maxSteps"/> of them per <see cref="Advance"/>.
    /// </summary>
    public FixedStepClock(double ticksPerSecond, int maxSteps)
    {
        // NaN fails the comparison as well, so it is refused with the rest.
        if (!(ticksPerSecond > 0d) || double.IsInfinity(ticksPerSecond))
        {
            throw new ArgumentOutOfRangeException(nameof(ticksPerSecond), ticksPerSecond, "not a tick rate");
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(maxSteps, 1);
        StepSeconds = 1d / ticksPerSecond;
        this.maxSteps = maxSteps;
    }

    /// <summary>
    /// The length of one step, in seconds.
    /// </summary>
    public double StepSeconds { get; }

    /// <summary>
    /// The number of steps run since the clock was made.
    /// </summary>
    public long Tick { get; private set; }

    /// <summary>
    /// The share of a step carried over from the last <see cref="Advance"/>, 0 up to (but not) 1.
    /// </summary>
    public double Alpha => carried / StepSeconds;

    /// <summary>
    /// Adds <paramref name="elapsed"/> to the carried-over time and returns how
    /// many steps are due, at most the clock's maximum; the caller runs that many.
    /// </summary>
    public int Advance(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(elapsed), elapsed, "time does not run backwards");
        }

        carried += elapsed.TotalSeconds;
        // E.g. at 60 steps a second, 40 ms with nothing carried gives 2 steps and carries 6.7 ms
        // (Alpha 0.4).
        var due = Math.Floor(carried / StepSeconds);
        carried -= due * StepSeconds;
        // Rounding can leave the carried time a hair below zero or at a whole step.
        carried = Math.Clamp(carried, 0d, StepSeconds * (1d - 1e-9));
        // The steps past the maximum are not owed later: e.g. a 1 s stall at 60 a second with 5 at
        // most runs 5 and drops 55, and the part of a step left over is kept.
        var run = (int)Math.Min(due, maxSteps);
        Tick += run;
        return run;
    }
}
