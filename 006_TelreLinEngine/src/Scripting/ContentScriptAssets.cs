using TelreLin.Content.Magicka;
using TelreLin.Engine.Characters;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using Xna = Microsoft.Xna.Framework;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// <see cref="IScriptAssets"/> answered out of the game's content: items and physics entities are read
/// through the template library and kept by their asset names.
/// </summary>
public sealed class ContentScriptAssets : IScriptAssets
{
    private readonly TemplateLibrary library;
    /// <summary>
    /// Null results are cached too, so a missing or unreadable asset is not probed twice; names
    /// match ignoring case.
    /// </summary>
    private readonly Dictionary<string, ItemTemplate?> items;
    private readonly Dictionary<string, PropTemplate?> props;

    /// <summary>The asset each loaded entity came from, so <see cref="AssetOf"/> can name its source.</summary>
    private readonly Dictionary<object, string> propAssets;

    /// <param name="library">Who reads and caches the content.</param>
    public ContentScriptAssets(TemplateLibrary library)
    {
        this.library = library ?? throw new ArgumentNullException(nameof(library));
        items = new(StringComparer.OrdinalIgnoreCase);
        props = new(StringComparer.OrdinalIgnoreCase);
        // Templates are found by identity, so AssetOf recognises only the exact instance Prop
        // returned.
        propAssets = new(ReferenceEqualityComparer.Instance);
    }

    /// <inheritdoc />
    public string? AssetOf(object template) => template switch
    {
        ItemTemplate item => library.AssetOf(item),
        PropTemplate prop => propAssets.GetValueOrDefault(prop),
        _ => null,
    };

    /// <inheritdoc />
    public PropTemplate? Prop(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        if (!props.TryGetValue(asset, out var prop))
        {
            prop = library.Loader.Files.Exists(asset + ".xnb") ? LoadProp(asset) : null;
            props[asset] = prop;
            if (prop is not null) propAssets[prop] = asset;
        }

        return prop;
    }

    /// <summary>
    /// Exceptions of other types escape Prop before the cache entry is written, so a later call
    /// tries the asset again.
    /// </summary>
    private PropTemplate? LoadProp(string asset)
    {
        // A content file that can't be read leaves the entity unplaced.
        try
        {
            // A root of another type yields null, cached like a missing file.
            var content = library.Loader.Load(asset).Root as PhysicsEntityTemplateContent;
            if (content is null) return null;

            var template = PropTemplates.From(content, asset);
            if (content.Model is not null)
                library.Remember(template, new ModelLook(asset, System.Numerics.Vector3.One));
            return template;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or NotSupportedException or FormatException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public ItemTemplate? Item(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        if (!items.TryGetValue(asset, out var item))
        {
            item = library.Loader.Files.Exists(asset + ".xnb") ? Load(asset) : null;
            items[asset] = item;
        }

        return item;
    }

    /// <summary>
    /// Other exception types escape Item before the cache entry is written.
    /// </summary>
    private ItemTemplate? Load(string asset)
    {
        // A content file that can't be read yields no item.
        try
        {
            return library.Item(asset);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or NotSupportedException or FormatException)
        {
            return null;
        }
    }
}
