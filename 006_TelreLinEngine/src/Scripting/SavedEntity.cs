/*
 * Converts placed props and items to and from a flat saved record. Of picks the form by state type
 * and stores the asset name from assets.AssetOf, with a prop's transform flattened by
 * SavedCheckpoint.Floats and an item's centre as three floats. Resolve reverses this by Kind,
 * looking the asset up again. Both return null when assets is null or the lookup finds nothing.
 */
using System.Numerics;
using System.Text.Json;

namespace TelreLin.Engine.Scripting;

public sealed record SavedEntity(
    string Kind,
    string Asset,
    float[] At,
    float HitPoints = 0,
    int OnDeath = 0,
    int OnDamage = 0,
    bool Pinned = false,
    int OnPickup = 0,
    bool IgnoresTractorPull = false,
    int UniqueId = 0)
{
    /// <summary>
    /// Resolve matches Kind against these two values exactly, so any other string resolves to null.
    /// </summary>
    public const string Prop = "prop";
    public const string Item = "item";

    /// <summary>The saveable form of a placed prop or item; anything else has no saved form.</summary>
    public static SavedEntity? Of(EntityState state, IScriptAssets? assets) => state switch
    {
        PropState { Template: var template } prop when assets?.AssetOf(template) is { } asset
            => new(Prop, asset, SavedCheckpoint.Floats(prop.Transform),
                prop.HitPoints, prop.OnDeath, prop.OnDamage, UniqueId: prop.UniqueId),
        ItemState { Template: var template } item when assets?.AssetOf(template) is { } asset
            => new(Item, asset, [item.Centre.X, item.Centre.Y, item.Centre.Z],
                Pinned: item.Pinned, OnPickup: item.OnPickup, IgnoresTractorPull: item.IgnoresTractorPull,
                UniqueId: item.UniqueId),
        _ => null,
    };

    /// <summary>
    /// A prop needs 16 floats and an item needs 3, so any other At length gives null.
    /// </summary>
    public EntityState? Resolve(IScriptAssets? assets) => Kind switch
    {
        Prop when At.Length == 16 && assets?.Prop(Asset) is { } template
            => new PropState(template, SavedCheckpoint.Matrix(At), HitPoints, OnDeath, OnDamage, UniqueId),
        Item when At.Length == 3 && assets?.Item(Asset) is { } item
            => new ItemState(item, new Vector3(At[0], At[1], At[2]), Pinned, OnPickup, IgnoresTractorPull,
                UniqueId),
        _ => null,
    };
}
