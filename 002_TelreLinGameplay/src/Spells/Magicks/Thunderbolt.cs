using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// A bolt from the sky that hits the tallest thing near where the caster is looking, or the shield protecting the
/// caster; with nothing there it lands on a random spot nearby (<see cref="Strike"/>).
/// </summary>
public sealed class Thunderbolt : Magick
{
    /// <summary>What the bolt delivers to the one entity it hits.</summary>
    public static readonly IReadOnlyList<DamageEntry> Damage =
    [
        new DamageEntry(AttackProperties.Damage | AttackProperties.Knockdown | AttackProperties.Pushed,
            Elements.Lightning, Amount, 1f),
    ];

    /// <summary>The size of the area the bolt picks from: <see cref="Tallest"/> searches half of it around the
    /// centre, and a bolt that hits nothing lands within a quarter of it on each axis.</summary>
    public const float Range = 16f;

    /// <summary>The damage of one stroke.</summary>
    public const float Amount = 5000f;

    /// <summary>The bolt's sound bank (<see cref="Strike"/>).</summary>
    public const string BoltSound = "magick_thunderbolt";

    /// <summary>The bolt's effect, standing where it lands.</summary>
    public const string BoltEffect = "magick_thunderbolt";

    /// <summary>The decal a stroke scorches into whatever it lands on (<see cref="Strike"/>).</summary>
    public const string Scorch = "scorched";

    /// <summary>Creates the magick.</summary>
    public Thunderbolt() : base(MagickType.ThunderB, "cast_magick_direct")
    {
    }

    /// <inheritdoc />
    public override bool Execute(Character caster)
    {
        var manager = caster.Manager;
        // Without a manager there is nothing to query, so the cast fails the same way as indoors.
        if (manager is null || manager.Indoors)
        {
            // The bolt cannot be cast indoors.
            return Fail(caster);
        }

        // The centre lies 8 ahead of the caster, on the ground plane.
        var flat = caster.Position;
        flat.Y = 0f;
        // For a Facing of length 1, a caster at (2, 3, 0) facing +Z gives a centre of (2, 0, 8).
        var centre = flat + caster.Body.Facing * 8f;

        Entity? target;
        // A shield protecting the caster always takes the stroke. It does so only when that shield
        // is an Entity.
        if (manager.IsProtectedByShield(caster, out var shield) && shield is Entity shielded)
        {
            target = shielded;
        }
        else
        {
            // The search radius is 8.
            target = Tallest(manager, caster, centre, Range / 2f);
        }

        Vector3 strike;
        if (target is not null)
        {
            strike = target.Position;
            // The damage comes from the centre, not from the caster's position.
            target.Damage(Damage, caster, centre);
        }
        else
        {
            // Nothing there: a random spot within 4 of the centre on each axis, at the caster's own height.
            strike = centre + new Vector3(((float)caster.NextRandom() - 0.5f) * Range / 2f, caster.Position.Y,
                ((float)caster.NextRandom() - 0.5f) * Range / 2f);
        }

        // A shield that takes the stroke is not scorched.
        Strike(manager, caster, strike, scorch: target is not IShield);
        return true;
    }

    /// <summary>What the stroke lands on: the entity with the highest top within <paramref name="radius"/> of
    /// <paramref name="centre"/>, other than the caster, anything that cannot be damaged, missiles, ethereal
    /// characters and anything a shield protects.</summary>
    public static Entity? Tallest(EntityManager manager, Entity caster, Vector3 centre, float radius)
    {
        Entity? best = null;
        // Starting from MinValue lets the first candidate always win. A strict > keeps the first
        // one found when tops are equal.
        var bestTop = float.MinValue;
        foreach (var entity in manager.Query(centre, radius, false, true))
        {
            // The caster, undamageable entities, missiles, ethereal characters and shielded
            // entities are never picked.
            if (entity == caster || !entity.IsDamageable || entity is Missile or Characters.Character
                {
                    IsEthereal: true
                } || manager.IsProtectedByShield(entity, out _))
            {
                continue;
            }

            var top = Top(entity);
            if (top > bestTop)
            {
                bestTop = top;
                best = entity;
            }
        }

        // This is null when nothing in range qualifies.
        return best;
    }

    /// <summary>The stroke itself: the bolt falling onto <paramref name="at"/>, its effect standing there, a scorch
    /// on the ground below when <paramref name="scorch"/> is set, the thunder and a camera shake of
    /// <paramref name="shake"/>.</summary>
    internal static void Strike(EntityManager manager, Entity source, Vector3 at, bool scorch, float shake = 1.5f)
    {
        // The bolt falls from 40 above the strike point, then its effect stands where it hit.
        manager.RaiseCue(source, new LightningCue(at + Vector3.UnitY * 40f, at, false, SpellColours.Lightning, 1f));
        // The effect stands at the strike point, oriented along X.
        manager.RaiseCue(source, new WorldEffectCue(BoltEffect, at, Vector3.UnitX));
        // The scorch goes on whatever lies from 1 above to 9 below the strike point.
        if (scorch && source is Character caster)
        {
            // Only a Character source can scorch, because the segment is cast through its World.
            // With no surface hit, no decal is placed.
            if (caster.World.CastSegment(at + Vector3.UnitY, at - Vector3.UnitY * 9f, null, true) is { } hit)
            {
                manager.RaiseCue(source, new DecalCue(Scorch, hit.Position, hit.Normal, Vector3.UnitX, 4f));
            }
        }

        // The thunder is raised whether or not the stroke scorched anything.
        manager.RaiseCue(source, new SoundCue(BoltSound, SoundBank.Spells, at, Vector3.UnitX));
        manager.RaiseCue(source, new CameraShakeCue(at, shake, 0.333f));
    }

    /// <summary>An entity's top for the tallest search: a character's is its position plus half its length and its
    /// radius; anything else's is its position plus its radius.</summary>
    internal static float Top(Entity entity)
    {
        // A character at Y 0 with Length 2 and Radius 0.5 has a top of 1.5.
        return entity is Character caster ? caster.Position.Y + caster.Template.Length / 2f + caster.Radius : entity.Position.Y + entity.Radius;
    }
}
