using System.Collections.Frozen;
using System.Collections.Immutable;
using TelreLin.Content.Magicka;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xnb.Readers;
using TelreLin.Content.XnAnimation;

namespace TelreLin.Content.Xnb;

/// <summary>
/// The reader implementations, keyed by <see cref="XnbTypeReader.Key"/>.
/// </summary>
public sealed class XnbReaderRegistry
{
    private readonly FrozenDictionary<string, XnbTypeReaderFunc> readers;

    private XnbReaderRegistry(FrozenDictionary<string, XnbTypeReaderFunc> readers) => this.readers = readers;

    /// <summary>
    /// The registry extended with more readers, the mechanism <see cref="Magicka"/> builds from.
    /// <paramref name="replace"/> overrides an existing entry.
    /// </summary>
    /// <exception cref="ArgumentException">A key is already taken and <paramref name="replace"/> is not set.</exception>
    public XnbReaderRegistry With(
        IEnumerable<KeyValuePair<string, XnbTypeReaderFunc>> additional,
        bool replace = false)
    {
        // The entries are copied, so the receiving registry is never changed and Standard stays as
        // it was.
        var all = new Dictionary<string, XnbTypeReaderFunc>(readers);
        foreach (var (key, read) in additional)
        {
            // Without replace a duplicate key throws. For Magicka this happens while the static
            // property initializes, so the reader sets in that chain must not share keys.
            if (!replace && all.ContainsKey(key))
                throw new ArgumentException($"reader '{key}' is already registered", nameof(additional));
            all[key] = read;
        }
        // Ordinal comparison: keys match exactly and case-sensitively.
        return new XnbReaderRegistry(all.ToFrozenDictionary(StringComparer.Ordinal));
    }

    /// <summary>
    /// The standard readers. A file naming anything else is not supported, which is what
    /// <see cref="XnbUnsupportedReaderException"/> is for.
    /// </summary>
    public static XnbReaderRegistry Standard { get; } =
        new(StandardReaders.All.ToFrozenDictionary(StringComparer.Ordinal));

    /// <summary>
    /// The standard readers extended with the XnAnimation, PolygonHead and Magicka readers.
    /// </summary>
    public static XnbReaderRegistry Magicka { get; } = Standard
        .With(XnAnimationReaders.All)
        .With(PolygonHeadReaders.All)
        .With(MagickaReaders.All);

    /// <summary>Looks a reader up by its <see cref="XnbTypeReader.Key"/>.</summary>
    public bool TryGet(string key, out XnbTypeReaderFunc reader) => readers.TryGetValue(key, out reader!);
}

/// <summary>
/// A type-reader name with no implementation in the registry.
/// </summary>
public sealed partial class XnbUnsupportedReaderException : NotSupportedException
{
    /// <summary>The type reader's <see cref="XnbTypeReader.Key"/>.</summary>
    public string ReaderKey { get; }
}
