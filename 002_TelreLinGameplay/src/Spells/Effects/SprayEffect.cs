using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// A mouth-spray: a cone from the caster's mouth that keeps spraying while
/// held (force), a burst at the caster's feet (area), a cloud over the
/// caster (self), or a short cone from the weapon. Each element renders its
/// own look (<c>spray_&lt;element&gt;</c> effects).
/// </summary>
public sealed class SprayEffect : SpellEffect
{
    public const float HitInterval = 0.25f;  // seconds between hits on anything
    public const float HeightTolerance = 5f; // spray tolerates being above/below

    private readonly Dictionary<Entity, float> hit = [];
    private float range;
    private IReadOnlyList<Combat.DamageEntry> damage = [];
    private float buildUp;
    private float timeLeft;

    // Reattached to whoever currently holds the spray (the host, or the
    // passenger once taken over) — the held beam follows the caster.
    private Character? shower;
    private Func<Character, Vector3>? spot;

    public IReadOnlyDictionary<Entity, float> HitList => hit;

    protected override void Force(Character caster)
    {
        FromStaff = false;

        var minLife = 4f;
        var maxLife = 4f;
        var range = SprayRules.Range(Spell);

        timeLeft = minLife;
        MaxTime = maxLife;
        this.range = range;
        damage = SpellDamage.For(Spell, SpellType.Spray, CastType.Force);
        PlaySounds(caster, SpellType.Spray, CastType.Force, false);
        Show(caster, ForceEffects,
            c => c.CastSource);  // from the mouth
        GreaseBurn(caster);
    }

    protected override void Area(Character caster)
    {
        // an instant burst at the caster's feet — right where he's standing
        timeLeft = 0f;
        damage = SpellDamage.For(Spell, SpellType.Spray, CastType.Area);
        PlaySounds(caster, Spell.Type, CastType.Area, true);
        if (caster.Manager is { } m)
            Blasts.Full(m, caster.World, caster, caster,
                SprayRules.AreaRadius(Spell), caster.Position, damage, null);
        GreaseBurn(caster);
    }

    protected override void Self(Character caster)
    {
        // a cloud over the caster
        timeLeft = 1f;
        damage = SpellDamage.For(Spell, SpellType.Spray, CastType.Self);
        Show(caster, SelfEffects, c => c.Position);
        caster.Damage(damage, caster, caster.Position); // a cloud round his own feet
    }

    protected override void Weapon(Character caster)
    {
        // a short cone from the weapon
        var (minLife, maxLife) = CastRules.EffectLifetime(CastType.Self);
        MinTime = minLife;
        MaxTime = maxLife;
        timeLeft = MaxTime;
        damage = SpellDamage.For(Spell, SpellType.Spray, CastType.Weapon);
        var from = caster.WeaponSource;
        Show(caster, WeaponEffects, c => c.WeaponSource); // off the staff
        if (caster.Manager is { } m)
            Blasts.Arc(m, caster, caster, from, caster.Body.Facing, 6f,
                           MathF.PI / 2, damage);
        GreaseBurn(caster);
    }

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Spray);
        if (!IsActive) return false;
        // Snapshot the keys, because removing entries while enumerating the dictionary directly
        // would throw.
        foreach (var e in hit.Keys.ToList())
        {
            hit[e] -= dt;
            if (hit[e] <= 0f) hit.Remove(e);
        }
        if (CastType == CastType.Force)
        {
            timeLeft -= dt;
            // The cone grows by four times dt per second and reaches full range after 0.25 s. At
            // 0.1 s into the hold it reaches 40% of range.
            buildUp = Math.Min(1f, buildUp + dt * 4f);
            if (timeLeft > 0f)
            {
                Spray(caster, range * buildUp);
                // the spray freezes the liquids it crosses along its full range
                if (caster.Manager is { } m)
                    Blasts.FreezeLiquids(m, caster.CastSource,
                        caster.Body.Facing * range,
                        0.31415927f, damage, dt);
            }
        }
        // An area cast sets timeLeft to zero, so it stops on its first update.
        if (timeLeft <= 0f || MaxTime <= 0f)
        {
            Stop(caster);
            return false;
        }
        // The base turn speed is discarded so the spray's own turn speed stands.
        return base.Update(caster, dt, out _);
    }

    // A force spray holds this cone open for its whole hold, casting a fresh
    // straight ray each frame so anything it crosses takes a hit interval's
    // share of the damage, at most once per interval.
    private void Spray(Character caster, float frameRange)
    {
        // Without a manager there is nothing to query, and a non-positive range has nothing to
        // reach.
        if (caster.Manager is not { } m || frameRange <= 0f)
            return;
        var from = caster.CastSource;
        var facing = caster.Body.Facing;
        var to = from + facing * frameRange;
        var len = 1f; // fraction of the ray that stays open
        if (caster.World.CastSegment(from, to, null, true) is { } hit)
        {
            len *= hit.Fraction;
            to = from + (to - from) * hit.Fraction; // the spray dies on the wall
        }
        foreach (var s in m.Shields)
            if (s.Blocks(from, to, 0f, out var p) &&
                Vector3.Distance(from, to) > 0f)
            {
                // This is the fraction of the current segment in front of the shield. With several
                // shields the fractions multiply into len, so 0.5 then 0.5 leaves a quarter.
                var f = Vector3.Distance(from, p) / Vector3.Distance(from, to);
                len *= f;
                to = from + (to - from) * f;
            }
        // the spray reaches only as far as the wall and shield tests above let it
        var reach = SprayRules.Reach(frameRange, len);
        // Each target is hit at most once per HitInterval, so a quarter share per hit adds up to
        // the full magnitude each second. A magnitude of 100 lands as 25, four times a second.
        var per = damage.Select(d => d with
            {
                Magnitude = d.Magnitude * HitInterval // one interval's share
            }).ToList();
        // A shield is tested against the full frame range because the ray was cut off at the
        // shield's own surface, and the clipped reach could fall short of it.
        foreach (var e in m.Query(caster.Position, frameRange, true, false))
            if (e != caster && e.IsDamageable && !this.hit.ContainsKey(e) &&
                e.ArcIntersect(from, facing,
                        e is IShield ? frameRange : reach,
                        0.31415927f, HeightTolerance, out _))
            {
                e.Damage(per, caster, from);
                // Update counts this entry down and drops it at zero, which lets the target be hit
                // again.
                this.hit[e] = HitInterval;
            }
    }

    private void GreaseBurn(Character caster)
    {
        if (!caster.Statuses.Has(StatusEffects.Greased)) return;
        // Only the first four damage entries are checked. The Element pattern rejects the default
        // that FirstOrDefault returns when none carries fire, so no fire means no self-burn.
        if (damage.Take(4).FirstOrDefault(d => (d.Element & Elements.Fire) != 0) is { Element: not 0 } f)
            caster.Damage(f, caster, caster.CastSource);
    }

    /// <summary>
    /// Where the held beam is right now — its root on the current holder
    /// and the direction it leaves them. Null once it has ended.
    /// </summary>
    public (Vector3 Root, Vector3 Direction)? Place =>
        IsActive && shower is { } h && spot is { } f
            ? (f(h), h.Body.Facing) : null;

    // Show every effect the spell has charged, along its axis from where.
    private void Show(Character caster,
        IReadOnlyDictionary<Elements, string> effects, Func<Character, Vector3> where)
    {
        (shower, spot) = (caster, where);
        var root = where(caster);
        // Only elements the spell carries get a cue, and a charged element missing from the map
        // shows nothing.
        foreach (var (element, name) in effects.Where(e => Spell[e.Key] > 0))
            caster.RaiseCue(
                new ItemEffectCue(name, root, caster.Body.Facing, true, this));
    }

    // Every cast effect pairs its start cue with an end.
    protected override void End(Character caster)
    {
        // Clearing the hit timers means a later cast starts with no target still on cooldown.
        hit.Clear();
        caster.RaiseCue(
            new ItemEffectEndCue(this));
    }

    // one render per element for the spray that leaves the caster's mouth —
    // the look that says which charge is riding it.
    private static readonly IReadOnlyDictionary<Elements, string> ForceEffects =
        new Dictionary<Elements, string>
        {
            [Elements.Water] = "spray_water1",
            [Elements.Cold] = "spray_cold1",
            [Elements.Fire] = "spray_fire1",
            [Elements.Lightning] = "spray_lightning1",
            [Elements.Steam] = "spray_steam1",
            [Elements.Poison] = "spray_poison1"
        };
    private static readonly IReadOnlyDictionary<Elements, string> WeaponEffects =
        new Dictionary<Elements, string>
        {
            [Elements.Water] = "weapon_spray_water",
            [Elements.Cold] = "weapon_spray_cold",
            [Elements.Fire] = "weapon_spray_fire",
            [Elements.Steam] = "weapon_spray_steam",
            [Elements.Poison] = "weapon_spray_poison"
        };
    public static readonly IReadOnlyDictionary<Elements, string> SelfEffects =
        new Dictionary<Elements, string>
        {
            [Elements.Earth] = "self_earth",
            [Elements.Water] = "self_water",
            [Elements.Cold] = "self_cold",
            [Elements.Fire] = "self_fire",
            [Elements.Lightning] = "self_lightning",
            [Elements.Arcane] = "self_arcane",
            [Elements.Life] = "self_life",
            [Elements.Shield] = "self_fire",
            [Elements.Ice] = "self_ice",
            [Elements.Steam] = "self_steam",
            [Elements.Poison] = "self_steam"
        };
}
