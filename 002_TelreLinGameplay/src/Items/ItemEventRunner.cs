/*
 * Runs one item event according to its concrete type. Damage events strike the target, or the
 * owner for owner-damage events, with the owner's melee boost applied. Splash events damage the
 * area around the event position through the owner's entity manager. Sound and effect events only
 * raise cues. Whenever the event carries no position, the item's own position is used.
 */
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// Runs one item event for its owner, item and target.
/// </summary>
internal static class ItemEventRunner
{
    public static DamageResult Run(ItemEvent e, Vector3? at, Character owner, Item item, Entity? target)
    {

        switch (e)
        {
            case DamageEvent damage:
                // With a null target, as a gun's collision passes in, a damage event does nothing.
                return target is null
                    ? DamageResult.None
                    : target.Damage(owner.MeleeBoosted(damage.Damage), owner, StruckFrom(item, target));

            case SplashEvent splash:
                EntityManager? manager = owner.Manager;
                // Without an entity manager there is nothing to splash against.
                return manager is not null
                    ? Splash.Hit(manager, owner, owner, at ?? item.Position, splash.Radius, splash.Damage)
                    : DamageResult.None;

            case DamageOwnerEvent ownerGraze:
                return owner.Damage(owner.MeleeBoosted(ownerGraze.Damage), owner, item.Position);

            case SoundEvent sound:
                owner.RaiseCue(new SoundCue(sound.Cue, sound.Banks, at ?? item.Position, owner.Body.Facing, sound.Magnitude));
                return DamageResult.None;

            case EffectEvent effect:
                // The negated third row of the transform, which is the model's -Z axis in world
                // space; a degenerate one falls back to -UnitZ.
                Vector3 toMuzzle = -new Vector3(item.Transform.M31, item.Transform.M32, item.Transform.M33);
                Vector3 toTarget = at ?? item.Position;
                Vector3 direction = effect.WorldAlign
                    ? Vector3.UnitY
                    : toMuzzle.LengthSquared() > 1e-8f ? Vector3.Normalize(toMuzzle) : -Vector3.UnitZ;
                owner.RaiseCue(new ItemEffectCue(effect.Effect, toTarget, direction, effect.Follow, item));
                return DamageResult.None;
        }

        // Any other event type deals no damage.
        return DamageResult.None;
    }

    /// <summary>
    /// Where a blow lands: the item's position, or for a gun the point on the target's
    /// radius that faces the item.
    /// </summary>
    private static Vector3 StruckFrom(Item item, Entity target)
    {
        if (!Guns.IsGun(item.WeaponClass))
        {
            return item.Position;
        }

        Vector3 toward = item.Position - target.Position;
        // For example, an item at (3,0,0) and a target at the origin with radius 0.5 give
        // (0.5,0,0); an item at the target's centre gives the centre itself.
        return target.Position + (toward.LengthSquared() > 1e-12f ? Vector3.Normalize(toward) * target.Radius : Vector3.Zero);
    }
}
