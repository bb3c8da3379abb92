using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Content.Xna;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Loads once and caches item and character templates by asset path, and remembers the model
/// each template object names. "Loads" here is parsing plus baking.
/// </summary>
public sealed class TemplateLibrary(ContentLoader loader)
{
    /// <summary>
    /// Keys ignore case, so "Items/Sword" and "items/sword" share one cached template.
    /// </summary>
    readonly Dictionary<string, ItemTemplate> items = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, CharacterTemplate> characters = new(StringComparer.OrdinalIgnoreCase);

    // The model look of each template object (an item, its ranged projectile, a character's first
    // model variant) and the asset each item template was baked from, keyed by reference.
    readonly Dictionary<object, ModelLook> looks = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by reference, so lookups go by the object itself and not by any equality the template
    /// type defines.
    /// </summary>
    readonly Dictionary<object, string> assets = new(ReferenceEqualityComparer.Instance);

    /// <summary>The asset an item template was baked from, or null.</summary>
    public string? AssetOf(ItemTemplate template) => assets.GetValueOrDefault(template);
    
    /// <summary>The model look of a template object (an item or its ranged projectile), or null.</summary>
    public ModelLook? LookOf(object template) => looks.GetValueOrDefault(template);

    /// <summary>Records the model look of a template object.</summary>
    internal void Remember(object template, ModelLook look) => this.looks[template] = look;

    /// <summary>Records a template object's model from its own external reference (resolved against the referring asset).</summary>
    void Remember(object template, string asset, ExternalReference? model, System.Numerics.Vector3 tint)
    {
        if (model is null) return;
        // A reference that cannot be resolved records nothing, with no error, unlike Item, which
        // throws.
        string? resolved = Loader.ResolveReference(asset, model);
        if (resolved is not null) this.looks[template] = new ModelLook(resolved, tint);
    }

    /// <summary>The content the caches load through.</summary>
    public ContentLoader Loader { get; } = 
        loader ?? throw new ArgumentNullException(nameof(loader));

    /// <summary>
    /// An item named by a reference, resolved against the referring asset.
    /// </summary>
    public ItemTemplate Item(string referringAsset, ExternalReference? reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        string asset = Loader.ResolveReference(referringAsset, reference) ??
            throw new InvalidDataException($"reference '{reference.Path}' from '{referringAsset}' leaves the content root");
        return Item(asset);
    }

    /// <summary>
    /// One item, from its asset path (relative to the content root, no extension), with its model
    /// and its ranged weapon's projectile model loaded through the item's own references.
    /// </summary>
    public ItemTemplate Item(string asset)
    {
        // Everything below either completes or throws before the cache is touched, so a failed
        // load is parsed again on the next call.
        if (!items.TryGetValue(asset, out ItemTemplate? template))
        {
            ItemContent content = (Loader.Load(asset).Root as ItemContent)
                ?? throw new InvalidDataException($"'{asset}' is not an item");
            ModelContent? projectile = ItemTemplates.Projectile(Loader, asset, content);
            template = ItemTemplates.From(content, ItemTemplates.Model(Loader, asset, content), projectile);
            Remember(template, asset, content.Model, System.Numerics.Vector3.One);
            // A projectile look is recorded only when a projectile model was actually loaded, so
            // weapon class 17 never gets one.
            if (template.Ranged is { } ranged && projectile is not null)
                Remember(ranged, asset, content.Ranged.ProjectileModel, System.Numerics.Vector3.One);
            items[asset] = template;
            assets[template] = asset;
        }
        return template;
    }

    /// <summary>One character template, from its asset path.</summary>
    public CharacterTemplate Character(string asset)
    {
        if (!characters.TryGetValue(asset, out CharacterTemplate? template))
        {
            CharacterTemplateContent content = (Loader.Load(asset).Root as CharacterTemplateContent)
                ?? throw new InvalidDataException($"'{asset}' is not a character template");
            template = CharacterTemplates.From(this, asset, content);
            // Only the first model variant is remembered, with its tint taken from the first three
            // components.
            if (content.Models is [{ } v, ..])
                Remember(template, asset, v.Model, new System.Numerics.Vector3(v.Tint.X, v.Tint.Y, v.Tint.Z));
            characters[asset] = template;
        }
        return template;
    }
}
