using System;

namespace TelreLin.Gameplay.Navigation;

/// <summary>
/// The search's priority queue: a binary heap over total costs, rooted at index one. A push past
/// its end grows the heap rather than refusing.
/// </summary>
internal sealed class OpenList
{
    /// <summary>
    /// Slot zero stays unused so that the children of slot i sit at 2i and 2i+1, and the parent of
    /// i at i/2.
    /// </summary>
    private NavMesh.SearchNode[] heap = new NavMesh.SearchNode[1 + 512];
    private int last;

    public bool IsEmpty => last == 0;

    public void Push(NavMesh.SearchNode value)
    {
        // The array is doubled when full, so a push never fails: a 513-slot heap grows to 1026.
        if (++last >= heap.Length) Array.Resize(ref heap, heap.Length * 2);

        int child = last;
        // With strict less-than, a node whose total equals its parent's stays below that parent.
        while (child > 1 && value.Total < heap[child / 2].Total)
        {
            heap[child] = heap[child / 2];
            child /= 2;
        }
        heap[child] = value;
    }

    public NavMesh.SearchNode Pop()
    {
        NavMesh.SearchNode minimum = heap[1];
        // The last entry fills the hole left at the root and sinks until neither child is cheaper.
        NavMesh.SearchNode value = heap[last--];

        int parent = 1;
        while (true)
        {
            int b1 = parent * 2, b2 = parent * 2 + 1, min;

            min = 0;
            if (b1 <= last && heap[b1].Total < value.Total) min = b1;
            // A parent is replaced by the cheaper of its two children, not by each in turn.
            if (b2 <= last && heap[b2].Total < value.Total && heap[b2].Total < heap[b1].Total) min = b2;

            if (min == 0) break;
            heap[parent] = heap[min];
            parent = min;
        }

        heap[parent] = value;
        return minimum;
    }
}
