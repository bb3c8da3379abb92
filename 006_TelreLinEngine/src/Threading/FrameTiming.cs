using System;


namespace TelreLin.Engine.Threading;

/// <summary>
/// The timing of the last logical tick, for smoothing movements between
/// ticks. It is given to <see cref="ISimulation{TFrame}"/> along with the
/// frame to write.
/// </summary>
public readonly record struct FrameTiming(
    long Tick, TimeSpan TickTime, double StepSeconds)
{
    /// <summary>
    /// The share of a step that has passed since the tick at moment
    /// <paramref name="now"/> (0..1); 1 when the step is not positive.
    /// </summary>
    public double Alpha(TimeSpan now)
        => StepSeconds > 0d
            ? Math.Clamp((now - TickTime).TotalSeconds / StepSeconds, 0d, 1d)
            : 1d;
}
