using System.IO;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Xnb;

/// <summary>
/// An XNB file's objects, read: its primary object and the shared resources that objects refer
/// to by <see cref="SharedResourceRef"/>.
/// </summary>
public sealed class XnbContent
{
    private XnbContent(object? root, IReadOnlyList<object?> sharedResources)
    {
        Root = root;
        SharedResources = sharedResources;
    }

    /// <summary>The file's primary object, null when the file holds a null reference.</summary>
    public object? Root { get; }

    /// <summary>The shared resources, in file order; a <see cref="SharedResourceRef"/> indexes this list.</summary>
    public IReadOnlyList<object?> SharedResources { get; }

    /// <summary>
    /// Reads the objects of <paramref name="file"/> with the readers of <paramref name="registry"/>:
    /// the primary object first, then each shared resource.
    /// </summary>
    /// <exception cref="InvalidDataException">The objects are malformed.</exception>
    /// <exception cref="XnbUnsupportedReaderException">An object uses a type reader the registry lacks.</exception>
    public static XnbContent Read(XnbFile file, XnbReaderRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(registry);
        var reader = new XnbContentReader(file, registry);
        try
        {
            object? root = reader.ReadObject();
            var shared = new object?[file.SharedResourceCount];
            for (int i = 0; i < shared.Length; i++)
                shared[i] = reader.ReadObject();
            return new XnbContent(root, shared);
        }
        catch (EndOfStreamException e)
        {
            // The binary reader reports running out of bytes this way; to callers it is a bad file.
            throw new InvalidDataException("XNB objects end early", e);
        }
    }

    /// <summary>The shared resource <paramref name="reference"/> names.</summary>
    /// <exception cref="InvalidDataException">The reference is outside the shared resources.</exception>
    public object? Resolve(SharedResourceRef reference) =>
        (uint)reference.Index < (uint)SharedResources.Count
            ? SharedResources[reference.Index]
            : throw new InvalidDataException($"shared resource {reference.Index} outside the table of {SharedResources.Count}");
}
