using System;
using System.Threading;

namespace TelreLin.Engine.Threading;

/// <summary>
/// Hands values of a writer thread to a reader thread. Three slots rotate
/// through three roles: the writer fills one while the reader holds another
/// and a third is published in between, so neither side can take a slot away
/// from the other and no frame is shared while it is written.
/// </summary>
/// <remarks>
/// A held frame stays valid until the next <see cref="Acquire"/>, whether or
/// not a newer one was published in the meantime; the reader simply skips
/// frames it did not get to see. The critical sections are a handful of
/// comparisons, so neither side is held up for long.
/// </remarks>
public sealed class FrameExchange<T> where T : class
{
    /// <summary>
    /// -1 marks a role that no slot currently has.
    /// </summary>
    private const int None = -1;
    private readonly T[] slots;
    private readonly Lock gate = new();
    private int writing = None;
    private int published = None;
    private int held = None;

    /// <summary>
    /// Allocates the three frames up front so that handing them over never
    /// allocates.
    /// </summary>
    public FrameExchange(System.Func<T> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        slots = [create(), create(), create()];
    }

    /// <summary>
    /// The frame the writer should fill: a slot that is neither held by the
    /// reader nor published.
    /// </summary>
    public T BeginWrite()
    {
        using var scope = gate.EnterScope();
        for (var index = 0; index < slots.Length; index++)
        {
            // Only the held and the published slot are excluded, so at least one of the three is
            // always free and the throw below is not reached. A slot from an earlier BeginWrite
            // that was never published is handed out again.
            if (index == held || index == published)
            {
                continue;
            }

            writing = index;
            return slots[index];
        }

        throw new InvalidOperationException("no free frame slot");
    }

    /// <summary>
    /// Makes the frame obtained by <see cref="BeginWrite"/> the newest one.
    /// The previous unread frame is silently discarded, which allows the
    /// reader to skip frames when it lags behind the writer.
    /// </summary>
    public void Publish()
    {
        using var scope = gate.EnterScope();
        if (writing == None)
        {
            throw new InvalidOperationException("Publish without BeginWrite");
        }

        published = writing;
        writing = None;
    }

    /// <summary>
    /// The newest published frame, or <c>null</c> before the first publish.
    /// </summary>
    public T? Acquire()
    {
        using var scope = gate.EnterScope();
        if (published != None)
        {
            // The previously held slot becomes free for the writer. Clearing published means a
            // later Acquire with nothing new keeps returning the same held frame.
            held = published;
            published = None;
        }

        return held == None ? null : slots[held];
    }
}

/// <summary>
/// A reference that a writer thread and a reader thread may use concurrently.
/// </summary>
/// <remarks>
/// Only the reference is handed over, so a value that was published to the
/// readers must not be modified afterwards. The last write wins.
/// </remarks>
public sealed class LatestValue<T>(T initial)
{
    private readonly Lock gate = new();
    private T value = initial;

    public T Value
    {
        get
        {
            // The lock keeps a read of a T wider than a machine word from seeing half of a write.
            using var scope = gate.EnterScope();
            return value;
        }
        set
        {
            using var scope = gate.EnterScope();
            this.value = value;
        }
    }
}
