using System.Collections.Frozen;

namespace TelreLin.Content;

/// <summary>
/// Read-only copies for the collections the content records hold, so a record built from a list
/// the caller keeps cannot change when that list does.
/// </summary>
public static class ReadOnly
{
    /// <summary>
    /// A read-only copy of <paramref name="items"/>, in order. Records pass both their constructor
    /// values and their init values through here, so every way of setting a list stores a copy.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="items"/> is null.</exception>
    public static IReadOnlyList<T> List<T>(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Always a copy: even a read-only wrapper may stand over a list its owner still changes.
        return Array.AsReadOnly(items.ToArray());
    }

    /// <summary>
    /// A read-only copy of <paramref name="items"/>, frozen, since the records only look values
    /// up once built.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="items"/> is null.</exception>
    public static IReadOnlyDictionary<TKey, TValue> Dictionary<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> items)
        where TKey : notnull
    {
        ArgumentNullException.ThrowIfNull(items);
        // A frozen dictionary cannot change, so it is kept as given.
        return items as FrozenDictionary<TKey, TValue> ?? items.ToFrozenDictionary();
    }
}
