#region Using Directives

using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Physics;

#endregion

namespace TelreLin.Engine.Scripting;

/// <summary>
/// What a riddle entity carried across a scene revisit, expressed in item/prop terms instead of raw entity
/// indices: the template, its placement and hit points, plus the entity's trigger registrations.
/// </summary>
public abstract record EntityState
{
    /// <summary>
    /// The record of <paramref name="entity"/>, or null if it should not carry across revisits: a dead or boss
    /// prop, a dead or unpickable item, or any other entity.
    /// </summary>
    public static EntityState? Of(Entity entity) => entity switch
    {
        PhysicsProp prop when !prop.IsDead && !prop.IsBoss =>
            new PropState(prop.Template, prop.Transform, prop.HitPoints, prop.OnDeathTrigger, prop.OnDamageTrigger, prop.UniqueId),
        WorldItem { IsPickable: true } item when !item.IsDead =>
            new ItemState(item.Item.Template, item.Position, item.IsPinned, item.OnPickupTrigger, item.IgnoresTractorPull, item.UniqueId),
        _ => null,
    };

    /// <summary>
    /// A fresh entity rebuilt from this state in <paramref name="world"/>'s physics.
    /// </summary>
    public abstract Entity Make(GameWorld world);
}

/// <summary>
/// A carried breakable: back at its placement and, if damageable, its hit points.
/// </summary>
public sealed record PropState(PropTemplate Template, Matrix4x4 Transform, float HitPoints, int OnDeath, int OnDamage, int UniqueId) : EntityState
{
    public override Entity Make(GameWorld world)
    {
        // A null world throws before any physics object is made.
        ArgumentNullException.ThrowIfNull(world);

        var prop = new PhysicsProp(world.Physics, this.Template, this.Transform) { OnDeathTrigger = this.OnDeath, OnDamageTrigger = this.OnDamage };
        // The rebuilt prop keeps the id it had before the scene was left.
        prop.UniqueId = this.UniqueId;

        // Only damageable templates get their stored hit points back; others keep what the
        // constructor set.
        if (this.Template.IsDamageable)
        {
            prop.SetHitPoints(this.HitPoints);
        }

        return prop;
    }
}

/// <summary>
/// A carried pickup: back at its centre, pin and pickup handler intact, so a pinned item visibly
/// stays put across the revisit.
/// </summary>
public sealed record ItemState(ItemTemplate Template, Vector3 Centre, bool Pinned, int OnPickup, bool IgnoresTractorPull, int UniqueId) : EntityState
{
    public override Entity Make(GameWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);

        // The stored position is the item's centre, so the template's bounds centre is subtracted
        // to get the origin. Centre (10,2,0) with bounds centre (0,1,0) places the item at
        // (10,1,0). Without bounds the centre is used as is.
        var item = new WorldItem(world.Physics, new Item(this.Template), Matrix4x4.CreateTranslation(this.Centre - (this.Template.Bounds?.Centre ?? Vector3.Zero))) { OnPickupTrigger = this.OnPickup, IgnoresTractorPull = this.IgnoresTractorPull };
        item.UniqueId = this.UniqueId;
        item.IsPinned = this.Pinned;

        return item;
    }
}
