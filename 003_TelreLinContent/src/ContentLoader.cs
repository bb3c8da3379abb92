using System.Collections.Concurrent;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;

namespace TelreLin.Content;

/// <summary>
/// Loads the XNB assets of a content folder through a reader registry. An asset is named by its
/// content path without the ".xnb" extension, as the files name each other; what is loaded is
/// kept, so an asset many things use is read once. Loads may run on several threads at once.
/// </summary>
public sealed class ContentLoader
{
    private const string Extension = ".xnb";

    // Keys ignore case, as the file names do.
    private readonly ConcurrentDictionary<string, XnbContent> loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly XnbReaderRegistry registry;

    /// <summary>A loader over <paramref name="files"/> that reads with <paramref name="registry"/>.</summary>
    public ContentLoader(ContentFileSystem files, XnbReaderRegistry registry)
    {
        Files = files ?? throw new ArgumentNullException(nameof(files));
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>The content folder the assets are read from.</summary>
    public ContentFileSystem Files { get; }

    /// <summary>
    /// The asset <paramref name="asset"/>, read the first time and kept. A failed read is not kept,
    /// so it is tried again on the next call.
    /// </summary>
    /// <exception cref="FileNotFoundException">There is no such asset.</exception>
    /// <exception cref="InvalidDataException">The file is not a readable XNB.</exception>
    /// <exception cref="XnbUnsupportedReaderException">The file uses a type reader the registry lacks.</exception>
    public XnbContent Load(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        string key = ContentFileSystem.Normalize(asset) ?? asset;
        if (loaded.TryGetValue(key, out XnbContent? content))
            return content;
        // Two threads may read the same asset at once; the first stored copy is the one everyone
        // keeps.
        return loaded.GetOrAdd(key, LoadUncached(asset));
    }

    /// <summary>
    /// The asset <paramref name="asset"/>, read now and not kept: for pictures and other large
    /// assets that are used once and handed on.
    /// </summary>
    /// <inheritdoc cref="Load" path="/exception"/>
    public XnbContent LoadUncached(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        return XnbContent.Read(XnbFile.Read(Files.ReadAllBytes(asset + Extension)), registry);
    }

    /// <summary>
    /// The asset an external reference in <paramref name="referringAsset"/> names: its path
    /// resolved against the referring asset's folder; null when it leaves the content folder.
    /// </summary>
    public string? ResolveReference(string referringAsset, ExternalReference reference)
    {
        ArgumentNullException.ThrowIfNull(referringAsset);
        ArgumentNullException.ThrowIfNull(reference);
        return ContentFileSystem.Combine(referringAsset, reference.Path);
    }

    /// <summary>The asset an external reference in <paramref name="referringAsset"/> names, loaded and kept.</summary>
    /// <exception cref="InvalidDataException">The reference leaves the content folder, or the file is not a readable XNB.</exception>
    /// <inheritdoc cref="Load" path="/exception"/>
    public XnbContent LoadReference(string referringAsset, ExternalReference reference) =>
        Load(ResolveReference(referringAsset, reference)
            ?? throw new InvalidDataException($"reference '{reference.Path}' from '{referringAsset}' leaves the content folder"));
}
