using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// The gun simulation. A gun is an item in a pickup weapon class: while firing it steps
/// between gun events, spending a round each step. A step raycasts down the item's aim;
/// a shield reflects it off the barrier it struck and the remaining range is travelled
/// again, until the range, the bounce limit or a solid body ends the shot, which is then
/// handed to the gun's gun events.
/// </summary>
public static class Guns
{
    /// <summary>
    /// A hit on an entity is tested as a capsule of this radius along the shot.
    /// </summary>
    public const float ShotRadius = 0.05f;

    /// <summary>
    /// Every fifth round is a tracer, the rest plain slugs.
    /// </summary>
    public const int TracerEvery = 5;

    /// <summary>
    /// The most deflections one shot travels; a shield that returns every round
    /// otherwise keeps it in the air forever.
    /// </summary>
    public const int MaxBounces = 16;

    /// <summary>
    /// True for the weapon classes that carry a gun template; shotguns and ranged
    /// weaponry are firearms, the remaining weapons take no rounds.
    /// </summary>
    public static bool IsGun(WeaponClass weaponClass) =>
        weaponClass is WeaponClass.Pistol or WeaponClass.Machinegun or WeaponClass.Shotgun or WeaponClass.RangedWeaponry;

    /// <summary>
    /// The trigger coming down on a firing item: the shot starts with a near-zero timer, so
    /// the next step fires at once. An item without a gun or gun events has nothing to
    /// fire, so the call only clears its hit list for those.
    /// </summary>
    public static void Begin(Character owner, Item item, float accuracy)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        item.ClearHitList();

        GunTemplate? gun = item.Template.Gun;
        if (gun is null || !item.GunEvents.Any)
        {
            return;
        }

        item.GunAccuracy = gun.Accuracy * accuracy;
        // Each pull reloads the full clip, whatever the last burst left.
        item.Rounds = gun.Clip;
        // Only a stopped gun restarts its timer and raises the on cue. A timer still running keeps
        // its wait, so pulling again cannot shorten the interval. Epsilon makes the very next
        // update reach zero and fire.
        if (item.ShotTimer <= 0f)
        {
            item.ShotTimer = float.Epsilon;
            owner.RaiseCue(new GunfireCue(item, true));
        }

        item.Firing = true;
        item.Cooldown = item.Template.CooldownTime;
    }

    /// <summary>
    /// The trigger coming up: the gun stops and gives up its remaining rounds.
    /// </summary>
    public static void End(Character owner, Item item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);

        // Non-player owners always stop here. A player's pistol or shotgun stops on release, and a
        // machinegun only once the owner is no longer attacking. A player's ranged weaponry keeps
        // going.
        if (!owner.IsPlayer
            || item.WeaponClass is WeaponClass.Pistol or WeaponClass.Shotgun
            || (item.WeaponClass is WeaponClass.Machinegun && !owner.Attacking))
        {
            Stop(owner, item);
        }
    }

    internal static void Stop(Character owner, Item item)
    {
        // This acts only on a running gun, so the off cue is raised once however often it is
        // called.
        if (item.Firing || item.ShotTimer > 0f)
        {
            item.Rounds = 0;
            item.ShotTimer = 0f;
            item.Firing = false;
            owner.RaiseCue(new GunfireCue(item, false));
        }
    }

    internal static void Update(Character owner, Item item, float dt)
    {
        GunTemplate? gun = item.Template.Gun;
        if (gun is null || !IsGun(item.WeaponClass) || item.ShotTimer <= 0f || (item.Rounds <= 0 && gun.Clip > 0))
        {
            // No gun, no timer running or no round left: nothing to fire.
            return;
        }

        item.ShotTimer -= dt;
        if (item.ShotTimer > 0f)
        {
            return;
        }

        if (item.Firing)
        {
            // Adding the interval instead of setting it carries the overshoot, so the rate holds
            // over uneven frames: at rate 10 a timer at -0.004 becomes 0.096. When not firing, the
            // timer stays at or below zero and the next update returns early, so this is the last
            // round.
            item.ShotTimer += 1f / gun.Rate;
            item.Rounds -= 1;
        }

        owner.RaiseCue(new MuzzleCue(item));

        // While the pickup animation plays, the round is spent and the muzzle cues, but
        // no shot is fired.
        if (!owner.IsPlaying("pickup_weapon"))
        {
            Fire(owner, item, gun, item.Tip, Aim(owner, item), delay: 0f, range: gun.Range, ignored: owner, bounces: 0);
            item.Shots++;
        }
    }

    private static Vector3 Aim(Character owner, Item item)
    {
        Matrix4x4 empty = item.Template.Attach1 is { } attach ? attach * item.Transform : item.Transform;
        Vector3 origin = empty.Translation;

        Vector3 barrel = item.Tip - origin;
        // A tip on the origin gives no barrel direction, so the body's facing stands in.
        barrel = barrel.LengthSquared() > 1e-12f ? Vector3.Normalize(barrel) : owner.Body.Facing;

        // Accuracy narrows the cone into which a round may leave; the vertical wander is
        // four times as wide as the sideways one.
        float spread = (1f - item.GunAccuracy) * 0.2f;
        // With accuracy 0.75 the spread is 0.05. Yaw shifts by up to ±0.025 radians and the height
        // component by up to ±0.1 before normalizing.
        float angle = MathF.Atan2(barrel.Z, barrel.X) + Between(owner, -spread * 0.5f, spread * 0.5f);
        return Vector3.Normalize(new Vector3(
            MathF.Cos(angle),
            barrel.Y + Between(owner, -spread * 2f, spread * 2f),
            MathF.Sin(angle)));
    }

    private static float Between(Character owner, float low, float high) =>
        low + ((high - low) * (float)owner.NextRandom());

    private static void Fire(
        Character owner,
        Item item,
        GunTemplate gun,
        Vector3 from,
        Vector3 direction,
        float delay,
        float range,
        Entity ignored,
        int bounces)
    {
        Segment shot = new(from, direction * range);

        SegmentHit? worldHit = owner.World.IsDisposed ? null : owner.World.CastSegment(from, from + shot.Delta);
        if (worldHit is { } world)
        {
            // The segment now ends at the wall, so entities behind it are never hit. Any entity
            // found lies in front, which is why it wins over the world hit below.
            shot = shot with { Delta = shot.Delta * world.Fraction };
        }

        (Entity? target, Vector3 impact) = Nearest(owner, shot, range, ignored);
        if (target is Character shielded && Deflects(shielded))
        {
            float travelled = Vector3.Distance(from, impact);
            Vector3 normal = shielded.EntryNormal(shot, impact);
            // Flattening keeps the bounce horizontal. A near-vertical normal flattens to almost
            // nothing, and the round carries on unturned.
            normal.Y = 0f;
            Vector3 deflected = normal.LengthSquared() < 1e-6f
                ? direction
                : Vector3.Reflect(direction, Vector3.Normalize(normal));

            float remaining = range - travelled;
            // The shielded character itself never receives hit events, only the bounce.
            if (bounces < MaxBounces && remaining > 1e-3f)
            {
                // The bounced tracer is delayed by the incoming one's flight: 12 travelled at
                // velocity 50 starts it 0.2 seconds later. Delays add up over bounces, and a zero
                // velocity adds none.
                float leaves = gun.TracerVelocity > 0f ? (travelled - 2f) / gun.TracerVelocity : 0f;
                // The shield is ignored on the next leg, or the new segment starting on its
                // surface would strike it again.
                Fire(owner, item, gun, impact, deflected, delay + leaves, remaining, shielded, bounces + 1);
            }
        }
        else if (target is not null)
        {
            EventContext context = new(EventTrigger.Hit, Position: impact);
            item.GunEvents.Fire(in context, (e, at) => ItemEventRunner.Run(e, at, owner, item, target));
        }
        else if (worldHit is { } struck)
        {
            impact = struck.Position;
            EventContext context = new(EventTrigger.Collision, Position: impact);
            item.GunEvents.Fire(in context, (e, at) => ItemEventRunner.Run(e, at, owner, item, null));
        }
        else
        {
            // Nothing was struck, so no event fires and the tracer runs the full segment.
            impact = shot.Origin + shot.Delta;
        }

        // Shots is read before Update increments it, so shots 0, 5, 10 and so on use the tracer
        // sprite, on every bounce leg alike. A negative sprite draws nothing.
        int sprite = item.Shots % TracerEvery == 0 && gun.TracerSprite >= 0 ? gun.TracerSprite : gun.PlainSprite;
        if (sprite >= 0)
        {
            owner.RaiseCue(new TracerCue(from, impact, gun.TracerVelocity, sprite, delay));
        }
    }

    private static bool Deflects(Character character)
    {
        for (int i = 0; i < character.Auras.Count; i++)
        {
            if (character.Auras[i].Aura is Buffs.DeflectAura)
            {
                return true;
            }
        }

        return false;
    }

    private static (Entity? Target, Vector3 Impact) Nearest(
        Character owner,
        Segment shot,
        float range,
        Entity ignored)
    {
        Vector3 end = shot.Origin + shot.Delta;
        Entity? target = null;
        Vector3 impact = end;
        float nearest = float.MaxValue;

        if (owner.Manager is { } manager)
        {
            // A sphere at the midpoint with half the range as radius covers the whole segment,
            // which is never longer than the range.
            foreach (Entity entity in manager.Query(
                shot.At(0.5f),
                MathF.Max(0f, range) * 0.5f,
                ignoreProtected: false,
                ignoreY: false))
            {
                if (entity == ignored || !entity.IsDamageable
                    || !entity.SegmentIntersect(shot, ShotRadius, out Vector3 at))
                {
                    continue;
                }

                // Squared distances order the same as distances.
                float distance = Vector3.DistanceSquared(shot.Origin, at);
                if (distance < nearest)
                {
                    nearest = distance;
                    target = entity;
                    impact = at;
                }
            }
        }

        return (target, impact);
    }
}
