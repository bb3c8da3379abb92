using System.Collections;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// A read-only view of a list, so a holder that hands the list out cannot have it changed behind
/// its back by a cast to <see cref="List{T}"/>.
/// </summary>
/// <typeparam name="T">The type of the items.</typeparam>
public sealed class ReadOnlyList<T> : IReadOnlyList<T>
{
    private readonly IList<T> items;

    /// <summary>Wraps <paramref name="items"/>; the view shows its later changes too.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="items"/> is <see langword="null"/>.</exception>
    public ReadOnlyList(IList<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        this.items = items;
    }

    /// <summary>The item at <paramref name="index"/>.</summary>
    public T this[int index] => items[index];

    /// <summary>How many items there are.</summary>
    public int Count => items.Count;

    /// <summary>The items in order.</summary>
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
