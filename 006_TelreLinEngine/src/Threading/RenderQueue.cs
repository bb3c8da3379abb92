using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace TelreLin.Engine.Threading;

/// <summary>
/// A queue of closures that are run on the render thread, so that other
/// threads can have work done there and wait for its result.
/// </summary>
public sealed class RenderQueue<TContext>
{
    private sealed record Item(Action<TContext> Run, Action Cancel);

    private readonly ConcurrentQueue<Item> items = new();
    /// <summary>
    /// Enqueuing threads and the render thread read this without a lock.
    /// </summary>
    private volatile bool closed;

    public int Pending => items.Count;

    /// <summary>
    /// Queues work for the render thread and returns a task for its result.
    /// An exception in the closure faults the task; a closed queue does not
    /// accept the work and returns a cancelled task, so that the caller is
    /// not left waiting forever.
    /// </summary>
    public Task<T> Enqueue<T>(Func<TContext, T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (closed)
        {
            return Task.FromCanceled<T>(new CancellationToken(true));
        }

        // Continuations run asynchronously, so awaiting code does not run inline on the render
        // thread inside RunPending.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        items.Enqueue(new Item(
            context =>
            {
                try
                {
                    completion.SetResult(work(context));
                }
                catch (OperationCanceledException)
                {
                    // A closure that throws OperationCanceledException gives a cancelled task, not
                    // a faulted one.
                    completion.SetCanceled();
                }
                catch (Exception error)
                {
                    completion.SetException(error);
                }
            },
            () => completion.TrySetCanceled()));
        // The item taken need not be this one. Any item taken after closing would never run, so it
        // is cancelled either way.
        if (closed && items.TryDequeue(out var leftover))
        {
            // The queue was closed while this item was being added; it will
            // never be run, so it is cancelled here.
            leftover.Cancel();
        }

        return completion.Task;
    }

    public Task Enqueue(Action<TContext> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Enqueue<bool>(context =>
        {
            work(context);
            return true;
        });
    }

    /// <summary>
    /// Runs queued work on the render thread, up to a number of items and a
    /// time budget. The budget is only checked after the first item, so
    /// every call makes progress.
    /// </summary>
    public int RunPending(
        TContext context, int maxItems = int.MaxValue, TimeSpan? timeBudget = null)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var processed = 0;
        // Once the queue is closed nothing more runs, and Close cancels what is left. A maxItems
        // of zero or less runs nothing.
        while (processed < maxItems && !closed &&
               (processed == 0 || (timeBudget is not { } limit ||
                                   System.Diagnostics.Stopwatch.GetElapsedTime(started) < limit))
               && items.TryDequeue(out var item))
        {
            item.Run(context);
            processed++;
        }

        return processed;
    }

    /// <summary>
    /// The queue no longer accepts any work and the items that were not run
    /// are cancelled, so that nobody keeps waiting for them.
    /// </summary>
    public void Close()
    {
        // This is set before draining, so an Enqueue racing with Close either sees closed or
        // cancels its item through its own check after adding it.
        closed = true;
        while (items.TryDequeue(out var item))
        {
            item.Cancel();
        }
    }
}
