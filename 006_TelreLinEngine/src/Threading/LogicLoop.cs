using System;
using System.Diagnostics;
using System.Threading;

namespace TelreLin.Engine.Threading;

/// <summary>
/// Runs a simulation at a fixed tick rate on its own thread and publishes a
/// frame after every step that advanced it.
/// </summary>
public sealed class LogicLoop<TFrame> : IDisposable where TFrame : class
{
    private readonly ISimulation<TFrame> simulation;
    private readonly FixedStepClock clock;
    private readonly Func<TimeSpan> now;
    private TimeSpan last;
    private Thread? thread;
    /// <summary>
    /// Written by the logic thread and read by ThrowIfFaulted on another thread.
    /// </summary>
    private volatile Exception? fault;
    private long ticks;
    private readonly CancellationTokenSource stop = new();

    /// <summary>
    /// <paramref name="createFrame"/> is called three times up front, so
    /// that publishing frames never allocates. Without
    /// <paramref name="time"/> a stopwatch is used as the clock.
    /// </summary>
    public LogicLoop(
        ISimulation<TFrame> simulation,
        Func<TFrame> createFrame,
        double ticksPerSecond = 60,
        Func<TimeSpan>? time = null)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        this.simulation = simulation;
        clock = new FixedStepClock(ticksPerSecond, 5);
        Frames = new FrameExchange<TFrame>(createFrame);
        if (time is null)
        {
            var stopwatch = Stopwatch.StartNew();
            time = () => stopwatch.Elapsed;
        }

        now = time;
        last = now();
    }

    /// <summary>
    /// The exchange that the render thread reads from (<see cref="FrameExchange{T}.Acquire"/>
    /// acquires the latest frame).
    /// </summary>
    public FrameExchange<TFrame> Frames { get; }

    /// <summary>
    /// The current time of the loop's clock.
    /// </summary>
    public TimeSpan Now => now();

    /// <summary>
    /// Interlocked.Read keeps the 64-bit count from tearing when another thread reads it on a
    /// 32-bit platform.
    /// </summary>
    public long Ticks
    {
        get => Interlocked.Read(ref ticks);
    }

    /// <summary>
    /// Whether the logic thread has been started and is still alive.
    /// </summary>
    public bool IsRunning => thread?.IsAlive ?? false;

    /// <summary>
    /// Advances the clock by the time elapsed since the last step, runs the
    /// ticks that are due and publishes a frame if any ran.
    /// </summary>
    internal int Step()
    {
        // Step reads and writes last without a lock, so it must only run on one thread at a time.
        var current = now();
        var elapsed = current - last;
        last = current;
        // A supplied clock that goes backwards counts as no time passed.
        var ticksRun = clock.Advance(elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
        for (var index = 0; index < ticksRun && !stop.IsCancellationRequested; index++)
        {
            simulation.Tick(clock.StepSeconds);
            Interlocked.Increment(ref ticks);
        }

        if (ticksRun > 0)
        {
            // The moment of the last tick: the leftover part of a step
            // before now.
            var tickTime = current
                - TimeSpan.FromSeconds(clock.Alpha * clock.StepSeconds);
            // The frame is filled before Publish, so the reader never gets a slot that is still
            // being written. For example, at 60 ticks per second with Alpha 0.25, the tick time
            // lies about 4.2 ms before current.
            simulation.WriteFrame(
                Frames.BeginWrite(),
                new FrameTiming(clock.Tick, tickTime, clock.StepSeconds));
            Frames.Publish();
        }

        return ticksRun;
    }

    /// <summary>
    /// Starts the logic thread.
    /// </summary>
    public void Start()
    {
        if (thread is not null)
        {
            throw new InvalidOperationException(
                "the logic loop was already started");
        }

        // Resetting here keeps the time between construction and Start from counting as elapsed.
        last = now();
        thread = new Thread(Run)
        {
            Name = "Logic",
            IsBackground = true,
        };
        thread.Start();
    }

    /// <summary>
    /// Asks the logic thread to end and waits for it. A call from the logic
    /// thread itself, or before <see cref="Start"/>, returns <c>true</c> at
    /// once; without <paramref name="timeout"/> the wait is unbounded.
    /// </summary>
    public bool Stop(TimeSpan? timeout = null)
    {
        // Cancelling first also wakes a logic thread that is sleeping in WaitForNextTick.
        stop.Cancel();
        // Joining the current thread would wait forever.
        if (thread is null || ReferenceEquals(thread, Thread.CurrentThread))
        {
            return true;
        }

        if (timeout is { } limit)
        {
            return thread.Join(limit);
        }

        thread.Join();
        return true;
    }

    /// <summary>
    /// Rethrows a failure of the logic thread on the calling thread.
    /// </summary>
    public void ThrowIfFaulted()
    {
        if (fault is { } error)
        {
            throw new InvalidOperationException(
                "the logic thread failed: " + error.Message, error);
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void Run()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Step();
                WaitForNextTick();
            }
        }
        catch (Exception error)
        {
            // The loop ends here, IsRunning turns false and ThrowIfFaulted reports the error.
            fault = error;
        }
    }

    /// <summary>
    /// Waits until the next tick is due, or until <see cref="Stop"/> is
    /// called.
    /// </summary>
    private void WaitForNextTick()
    {
        // For example, at 60 ticks per second with Alpha 0.25, the next tick is due 12.5 ms after
        // last.
        var deadline = last + TimeSpan.FromSeconds(
            (1d - clock.Alpha) * clock.StepSeconds);
        var remaining = deadline - now();
        if (remaining > TimeSpan.FromMilliseconds(2))
        {
            // Sleep for most of the time and spin for the last millisecond,
            // as the wait may wake up late.
            stop.Token.WaitHandle.WaitOne(remaining - TimeSpan.FromMilliseconds(1));
        }

        var wait = new SpinWait();
        while (now() < deadline && !stop.IsCancellationRequested)
        {
            wait.SpinOnce();
        }
    }
}
