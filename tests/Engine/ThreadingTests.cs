using TelreLin.Engine.Threading;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ThreadingTests
{
    sealed class Frame
    {
        public FrameTiming Timing;
        public double Position, Previous;
        public long A, B;
    }

    /// <summary>Moves one unit a second, one tick at a time.</summary>
    sealed class Walker : ISimulation<Frame>
    {
        public int Ticks;
        public double Position, Previous;

        public void Tick(double dt)
        {
            Previous = Position;
            Position += dt;
            Ticks++;
        }

        public void WriteFrame(Frame frame, FrameTiming timing)
        {
            frame.Timing = timing;
            frame.Position = Position;
            frame.Previous = Previous;
        }
    }

    [Fact]
    public void SimulationTicksAtItsRateWhileFramesAreInterpolated()
    {
        var now = TimeSpan.Zero;
        var walker = new Walker();
        using var loop = new LogicLoop<Frame>(walker, () => new Frame(), 60, () => now);
        Assert.Null(loop.Frames.Acquire());

        // 70 ms is 4.2 steps of 1/60 s: four ticks, and the frame is 0.2 of a step old.
        now = TimeSpan.FromMilliseconds(70);
        Assert.Equal(4, loop.Step());
        var frame = loop.Frames.Acquire()!;
        Assert.Equal(4, frame.Timing.Tick);
        Assert.Equal(0.2, frame.Timing.Alpha(now), 4);

        // Half a step later nothing ticks: the same frame is drawn further along, between its two poses.
        now += TimeSpan.FromSeconds(0.5 / 60);
        Assert.Equal(0, loop.Step());
        Assert.Same(frame, loop.Frames.Acquire());
        double alpha = frame.Timing.Alpha(now);
        Assert.Equal(0.7, alpha, 4);
        double drawn = double.Lerp(frame.Previous, frame.Position, alpha);
        Assert.InRange(drawn, frame.Previous, frame.Position);

        // However unevenly the loop is woken (never so late that it drops steps), a simulated second is sixty ticks.
        var uneven = new[] { 3, 17, 41, 9, 70, 1, 33, 64, 2, 80 };
        var end = TimeSpan.FromMilliseconds(1070);
        for (int i = 0; now < end; i++)
        {
            var wake = now + TimeSpan.FromMilliseconds(uneven[i % uneven.Length]);
            now = wake < end ? wake : end;
            loop.Step();
        }

        Assert.Equal(64, walker.Ticks);
        Assert.Equal(64 / 60.0, walker.Position, 9);
        Assert.Equal(0.2, loop.Frames.Acquire()!.Timing.Alpha(now), 4);
    }

    [Fact]
    public void FrameHandOverNeverTears()
    {
        var frames = new FrameExchange<Frame>(() => new Frame());
        var stop = DateTime.UtcNow + TimeSpan.FromMilliseconds(300);
        long written = 0;
        var writer = new Thread(() =>
        {
            while (DateTime.UtcNow < stop)
            {
                // The two halves of a frame are written apart; a torn read would see them differ.
                var frame = frames.BeginWrite();
                frame.A = ++written;
                Thread.SpinWait(20);
                frame.B = written;
                frames.Publish();
            }
        });
        writer.Start();
        long seen = 0, reads = 0;
        while (writer.IsAlive)
        {
            if (frames.Acquire() is { } frame)
            {
                long a = frame.A;
                Thread.SpinWait(20);
                Assert.Equal(a, frame.B);
                Assert.True(a >= seen, "frames only move forward");
                seen = a;
                reads++;
            }
        }

        writer.Join();
        Assert.True(reads > 0 && seen > 0);
        // The frame held is never handed to the writer, however many it writes meanwhile.
        var held = frames.Acquire()!;
        for (int i = 0; i < 5; i++)
        {
            Assert.NotSame(held, frames.BeginWrite());
            frames.Publish();
        }

        Assert.Throws<InvalidOperationException>(frames.Publish);
    }

    [Fact]
    public void FixedStepClockCatchesUpAndDropsWhatItCannot()
    {
        var clock = new FixedStepClock(60, 5);
        // 40 ms is 2.4 steps: two run, 0.4 of a step is carried.
        Assert.Equal(2, clock.Advance(TimeSpan.FromMilliseconds(40)));
        Assert.Equal(0.4, clock.Alpha, 6);
        // The carried part counts toward the next: 0.4 + 0.7 makes one more step.
        Assert.Equal(1, clock.Advance(TimeSpan.FromSeconds(0.7 / 60)));
        Assert.Equal(0.1, clock.Alpha, 4);

        // A one-second stall is 60 steps due: five run, 55 are dropped, and the part of a step stays.
        Assert.Equal(5, clock.Advance(TimeSpan.FromSeconds(1)));
        Assert.Equal(8, clock.Tick);
        Assert.Equal(0.1, clock.Alpha, 4);
        // Nothing dropped is owed later.
        Assert.Equal(0, clock.Advance(TimeSpan.Zero));

        Assert.Throws<ArgumentOutOfRangeException>(() => clock.Advance(TimeSpan.FromMilliseconds(-1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FixedStepClock(0, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FixedStepClock(60, 0));
    }
}
