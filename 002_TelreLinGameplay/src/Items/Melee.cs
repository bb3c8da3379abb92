using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using System;
using System.Linq;
using System.Numerics;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// Melee strike resolution. A swing opens with <see cref="Begin"/>; each frame <see cref="Strike"/>
/// sweeps the blade tip from where it was last frame to where it is now, checking shields, gathering
/// the entities it passes near, testing the level and delivering the blows; <see cref="End"/> closes it.
/// </summary>
public static class Melee
{
    /// <summary>
    /// Played on the wielder when the blade is stopped by a shield or the level, or when a blow is
    /// deflected.
    /// </summary>
    public const string Recoil = "attack_recoil";

    /// <summary>The sound raised at a target killed by a blow, at volume 128.</summary>
    public const string DeathblowSound = "wep_deathblow";

    /// <summary>Added to the blade's melee range when looking for candidates to strike.</summary>
    public const float Reach = 5f;

    // Outcomes that let a swing carry on to its next blow.
    private const DamageResult CarriesOn = DamageResult.KnockedDown | DamageResult.KnockedBack | DamageResult.Pushed | DamageResult.Killed;

    /// <summary>
    /// Opens a new attack trace: the hit list is cleared and the item's begin events fire.
    /// </summary>
    public static void Begin(Character owner, Item item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        // Without clearing, entities struck in the previous swing would be skipped as already hit.
        item.ClearHitList();
        Fire(owner, item, new EventContext(EventTrigger.Begin), null);
    }

    /// <summary>
    /// Resolves one frame of the swing:
    /// <list type="bullet">
    /// <item>nothing happens when the item has no melee events, when a blade that is not multi-hit has
    /// already struck, while a shield glance is running, or when the wielder has no entity manager;</item>
    /// <item>otherwise the cooldown is reset and the sweep runs from the tip to its last position;</item>
    /// <item>a shield in the way stops the swing;</item>
    /// <item>the entities the sweep touches and that <paramref name="targets"/> allows are gathered;</item>
    /// <item>the level is tested for contact;</item>
    /// <item>and every blow not yet delivered is dealt.</item>
    /// </list>
    /// </summary>
    public static void Strike(Character owner, Item item, DamageTargets targets)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        // This also seeds the carry-on flag for Blows, so only the frame that starts the hit list
        // can carry a swing on.
        bool first = item.HitList.Count == 0;
        // A ShieldGlance of zero or more counts as running, so its idle value must be negative.
        if (!item.MeleeEvents.Any || (!item.Template.MeleeMultiHit && !first) || item.ShieldGlance >= 0f || owner.Manager is not EntityManager manager)
        {
            return;
        }

        // The cooldown is reset before the shield test, so a glanced frame still restarts it.
        item.Cooldown = item.Template.CooldownTime;

        // The segment starts at the current tip and its delta points back to last frame's tip.
        Segment sweep = Segment.Between(item.Tip, item.LastTip);

        if (Glances(owner, item, sweep, manager))
        {
            return;
        }

        Gather(owner, item, sweep, targets, manager);

        StrikeLevel(owner, item, sweep);

        Blows(owner, item, first);
    }

    /// <summary>
    /// Ends the trace, raising the cue that ends the item's effects.
    /// </summary>
    public static void End(Character owner, Item item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        owner.RaiseCue(new ItemEffectEndCue(item));
    }

    /// <summary>Whether a shield blocks the sweep or the wielder's reach to the tip; if so the hit events fire, the shield glance is armed and the wielder recoils.</summary>
    private static bool Glances(Character owner, Item item, Segment sweep, EntityManager manager)
    {
        float reach = item.Template.MeleeRange;
        foreach (IShield shield in manager.Shields)
        {
            // The second test also catches a blade reaching through a shield while the tip itself
            // barely moves.
            if (shield.Blocks(sweep.Origin, sweep.Origin + sweep.Delta, reach, out _) || shield.Blocks(owner.Position, item.Tip, reach, out _))
            {
                Fire(owner, item, new EventContext(EventTrigger.Hit), null);
                // While this stays zero or more, Strike returns early.
                item.ShieldGlance = 0.25f;
                owner.GoToAnimation(Recoil, 0.1f);
                return true;
            }
        }

        return false;
    }

    /// <summary>Entities the tip has come near to this frame, in no fixed order and at most one when the blade is not multi-hit.</summary>
    private static void Gather(Character owner, Item item, Segment sweep, DamageTargets targets, EntityManager manager)
    {
        float reach = item.Template.MeleeRange;
        // This is only a broad query: with a melee range of 2 it looks 7 units out, and
        // SegmentIntersect makes the exact test.
        foreach (Entity entity in manager.Query(item.Tip, reach + Reach))
        {
            // The hit-list check keeps a multi-hit blade from striking one entity again in later
            // frames of the same swing.
            if (entity == owner || item.HitList.Contains(entity) || !Fair(owner, entity, targets))
            {
                continue;
            }

            if (entity.SegmentIntersect(sweep, reach))
            {
                item.AddHit(entity);
                if (!item.Template.MeleeMultiHit)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Delivers, in list order, every blow this item has gathered but not yet dealt. A killing blow
    /// raises the deathblow sound at the target; once the swing no longer carries on, a deflected blow
    /// makes the wielder recoil. A blade that is not multi-hit deals one blow per call.
    /// </summary>
    private static void Blows(Character owner, Item item, bool carryOn)
    {
        // Entities stay in the hit list until Begin clears it. NextToDamage marks where dealing
        // resumes, so a blow gathered earlier but left undealt comes first.
        for (int i = item.NextToDamage; i < item.HitList.Count; i++)
        {
            DamageResult result = Fire(owner, item, new EventContext(EventTrigger.Hit), item.HitList[i]);
            if ((result & (DamageResult.Killed | DamageResult.OverKilled)) != 0 && item.HitList[i] is Entity killed)
            {
                owner.RaiseCue(new SoundCue(DeathblowSound, SoundBank.Weapons, killed.Position, owner.Body.Facing));
            }

            // Once false, this stays false for the rest of the loop. A deflection alone does not
            // carry a swing on.
            carryOn = carryOn && (result & CarriesOn) != 0;
            // In a multi-hit swing the recoil can be asked for once per deflected blow.
            if (!carryOn && result.HasFlag(DamageResult.Deflected))
            {
                owner.GoToAnimation(Recoil, 0.1f);
            }

            // The index advances before the single-hit break, so the next call starts after this
            // blow.
            item.NextToDamage = i + 1;
            if (!item.Template.MeleeMultiHit)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Whether a candidate is fair game for these targets: the wielder's own target always is, then
    /// characters by faction and everything else as a non-character.
    /// </summary>
    private static bool Fair(Character owner, Entity entity, DamageTargets targets)
    {
        // The wielder's own target is fair game even when it is friendly or the flags exclude its
        // kind.
        if (entity == owner.Target)
        {
            return true;
        }

        if (entity is Character other)
        {
            // Sharing any one faction bit makes a character friendly.
            bool friendly = (other.Factions & owner.Factions) != 0;
            return targets.HasFlag(friendly ? DamageTargets.Friendly : DamageTargets.Enemy);
        }

        return targets.HasFlag(DamageTargets.NonCharacters);
    }

    /// <summary>
    /// Raises the blade's level-contact <c>Collision</c> events when the sweep meets the level geometry,
    /// cast either way round, and makes the wielder recoil. Skipped while a level glance is running, when
    /// the item has no collision events, when the world is gone or when the sweep has no length.
    /// </summary>
    private static void StrikeLevel(Character owner, Item item, Segment sweep)
    {
        // Unlike the shield glance, a LevelGlance of zero counts as idle. The length floor is
        // 1e-4, the square root of 1e-08.
        if (item.LevelGlance > 0f || !item.MeleeEvents.Has(EventTrigger.Collision) || owner.World.IsDisposed || sweep.Delta.LengthSquared() < 1e-08f)
        {
            return;
        }

        Vector3 from = sweep.Origin, to = sweep.Origin + sweep.Delta;
        // A hit found from either end of the segment counts as contact.
        if (!owner.World.CastSegment(from, to, null, true).HasValue && !owner.World.CastSegment(to, from, null, true).HasValue)
        {
            return;
        }

        Fire(owner, item, new EventContext(EventTrigger.Collision), null);
        owner.GoToAnimation(Recoil, 0.1f);
        item.LevelGlance = 0.25f;
    }

    /// <summary>Runs the item's melee events for the context against the target.</summary>
    internal static DamageResult Fire(Character owner, Item item, in EventContext context, Entity? target)
    {
        return item.MeleeEvents.Fire(in context, (e, at) => ItemEventRunner.Run(e, at, owner, item, target));
    }
}
