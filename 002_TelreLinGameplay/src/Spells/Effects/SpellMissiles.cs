/*
 * Builds the event groups that drive a spell projectile, picks its model, and launches it. Events
 * chooses one of three branches by the spell's elements: earth and ice together, earth, or
 * neither. Each branch fills three lists: trail for launch, fly for the FlyingAgainstWall trigger,
 * and land for a hit. A fourth timer group only removes the missile. Launch passes Events and
 * Model into a new Missile, adds it to the caster's entity manager, then starts it.
 */
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Spells.Effects;

/// What a projectile does: its trail, its damage on a character, and what it leaves behind
/// when it lands.
public static class SpellMissiles
{
    /// The sound bank a projectile's sounds play in.
    public const int SpellsBank = 16;

    /// <summary>
    /// Lightning and shield get fixed names; any other element gets "projectile_" plus its name and
    /// "4", so Fire gives "projectile_fire4".
    /// </summary>
    static string TrailBig(Elements e)
    {
        return e switch
        {
            Elements.Lightning => "projectile_lightning",
            Elements.Shield => "projectile_fire4",
            _ => "projectile_" + Name(e) + "4",
        };
    }

    /// A shield has no effect of its own and borrows fire's.
    static string HitBig(Elements e)
    {
        return "projectilehit_big_" + Name(e == Elements.Shield ? Elements.Fire : e);
    }

    /// <summary>
    /// Shield uses fire's name here as well, so Shield and Fire both give "projectiletrail_fire".
    /// </summary>
    static string TrailSmall(Elements e)
    {
        return "projectiletrail_" + Name(e == Elements.Shield ? Elements.Fire : e);
    }

    static string HitSmall(Elements e)
    {
        return "projectilehit_" + Name(e == Elements.Shield ? Elements.Fire : e);
    }

    /// <summary>
    /// Sound(Elements.Fire, "blast") gives "spell_fire_blast".
    /// </summary>
    static string Sound(Elements e, string kind)
    {
        return "spell_" + Name(e) + "_" + kind;
    }

    static string Name(Elements e)
    {
        return e.ToString().ToLowerInvariant();
    }

    /// The events a spell's projectile fires: on launch, in flight, on hit, and at the end.
    public static IReadOnlyList<EventGroup> Events(Spell spell, float splash, int count)
    {
        // Every branch below draws on this force-cast projectile damage list.
        var damage = SpellDamage.For(spell, SpellType.Projectile, CastType.Force);
        var present = spell.Element;

        // Keeps Order's sequence, limited to elements whose magnitude is above zero, so event
        // order never depends on how the spell was built.
        var elements = Order.Where(e => spell[e] > 0f).ToList();
        var trail = new List<ItemEvent>();
        var fly = new List<ItemEvent>();
        var land = new List<ItemEvent>();

        // Both bits are tested before earth alone, so a spell holding earth and ice never reaches
        // the earth-only branch.
        if ((present & (Elements.Earth | Elements.Ice)) == (Elements.Earth | Elements.Ice))
        {
            fly.AddRange(Damages(damage, 5));
            fly.Add(new RemoveEvent(0));
            // Crater size adds both magnitudes, less one: Earth 2 and Ice 1 give 2.
            land.Add(new DecalEvent("crater", spell.Earth + spell.Ice - 1));
            land.Add(new RemoveEvent(1));
            foreach (var element in elements)
            {
                trail.Add(new SoundEvent(Sound(element, "projectile"), SpellsBank, spell[element]));
                trail.Add(new EffectEvent(TrailBig(element), true, false));
                fly.Add(new SoundEvent(Sound(element, "blast"), SpellsBank, spell[element]));
                land.Add(new EffectEvent(HitBig(element), false, false));
                land.Add(new EffectEvent(HitBig(element), false, false));
                land.Add(new SoundEvent(Sound(element, "blast"), SpellsBank, spell[element]));
            }
        }
        else if ((present & Elements.Earth) != 0)
        {
            fly.AddRange(Damages(damage, 5));
            // Crater size grows by half a unit per earth above one: Earth 3 gives 1 + 2 × 0.5 = 2.
            land.Add(new DecalEvent("crater", 1f + ((spell.Earth - 1f) * 0.5f)));

            // These are the spell's elements other than earth, which feed the splash blast.
            var also = present & ~Elements.Earth;
            if (splash > float.Epsilon)
            {
                if (also != 0)
                {
                    // One blast carries the area damage of the other elements, and the same
                    // instance goes into both fly and land.
                    var blast = new BlastEvent(SpellDamage.For(spell, SpellTypes.Of(also), CastType.Area), splash);
                    fly.Add(blast);
                    land.Add(blast);
                }

                fly.Add(new RemoveEvent(0));
                land.Add(new RemoveEvent(0));
            }
            else
            {
                fly.Add(new RemoveEvent(25));
                land.Add(new RemoveEvent(1));
            }

            foreach (var element in elements)
            {
                // Unlike the earth-and-ice branch, the trail sound here gets 1 rather than the
                // element's magnitude.
                trail.Add(new SoundEvent(Sound(element, "projectile"), SpellsBank, 1));
                trail.Add(new EffectEvent(TrailBig(element), true, false));
                // With splash, fly and land both play the blast sound; without it, only land
                // plays, with a big hit effect and the hit sound.
                if (splash > 0f)
                {
                    fly.Add(new SoundEvent(Sound(element, "blast"), SpellsBank, spell[element]));
                    land.Add(new SoundEvent(Sound(element, "blast"), SpellsBank, spell[element]));
                }
                else
                {
                    land.Add(new EffectEvent(HitBig(element), false, false));
                    land.Add(new SoundEvent(Sound(element, "hit"), SpellsBank, spell[element]));
                }
            }
        }
        else
        {
            // With no earth, every element gets the small trail and hit effects.
            foreach (var element in elements)
            {
                trail.Add(new EffectEvent(TrailSmall(element), true, false));
                fly.Add(new EffectEvent(HitSmall(element), false, false));
                land.Add(new EffectEvent(HitSmall(element), false, false));
            }

            // The damage is split over the count and pierces.
            var share = count > 0 ? 1f / count : 1f;
            // With count 3, an entry of magnitude 30 becomes 10 on each missile. A count of zero
            // or less keeps the full magnitude.
            var shared = damage.Select(d => d with { Attack = d.Attack | AttackProperties.Piercing, Magnitude = d.Magnitude * share }).ToList();
            fly.AddRange(Damages(shared, 4));
            // This branch plays ice's hit sound whatever the elements are.
            fly.Add(new SoundEvent(Sound(Elements.Ice, "hit"), SpellsBank, 1f));
            land.Add(new SoundEvent(Sound(Elements.Ice, "hit"), SpellsBank, 1f));
            land.Add(new RemoveEvent(0));
        }

        // The conditions differ only in their trigger, and the timer's 10 value.
        return
        [
            new EventGroup(new EventCondition(EventTrigger.Launch, 0, Elements.None, 0f, 0f, true), trail),
            new EventGroup(new EventCondition(EventTrigger.FlyingAgainstWall, 0, Elements.None, 0f, 0f, true), fly),
            new EventGroup(new EventCondition(EventTrigger.Hit, 0, Elements.None, 0f, 0f, true), land),
            new EventGroup(new EventCondition(EventTrigger.Timer, 0, Elements.None, 0f, 10f, true), [new RemoveEvent(0)])
        ];
    }

    /// The model a spell's projectile draws with, or none.
    public static string? Model(Spell spell)
    {
        // Entries two and three share a name, so Earth 3 and Earth 4 both map to "Earth2". Earth 5
        // and up clamp to "Earth3".
        var earth = new[] { "Earth0", "Earth1", "Earth2", "Earth2", "Earth3" };
        var iceEarth = new[] { "IceEarth0", "IceEarth1", "IceEarth2", "IceEarth2", "IceEarth3" };
        // Magnitudes are truncated before indexing: Ice 1 with Earth 1.5 gives index 1,
        // "IceEarth1". Ice alone always gives "Ice3", and neither element gives null.
        return spell.Earth > 0f && spell.Ice > 0f
            ? "Models/Missiles/" + iceEarth[Math.Clamp((int)spell.Ice + (int)spell.Earth - 1, 0, 4)]
            : spell.Earth > 0f
                ? "Models/Missiles/" + earth[Math.Clamp((int)spell.Earth - 1, 0, 4)]
                : spell.Ice > 0f
                    ? "Models/Missiles/Ice3"
                    : null;
    }

    public static Missile Launch(Character caster, Spell spell, Vector3 from, Vector3 velocity, float splash, int count)
    {
        var manager = caster.Manager;
        // A missing manager, a disposed world or a full manager returns null without building
        // anything.
        if (manager is null || caster.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity)
        {
            return null!;
        }

        // This argument grows with earth: Earth 2 gives 0.075 + 0.15 = 0.225.
        var missile = new Missile(caster.World, caster, from, velocity,
            0.075f + (0.075f * spell.Earth), Events(spell, splash, count), null, 0f, 2f, true, true)
        {
            Look = Model(spell),
            Glow = spell.Element
        };

        // If adding fails, the physics body already laid down is taken away again.
        try
        {
            manager.Add(missile);
        }
        catch
        {
            caster.World.Remove(missile.Body);
            throw;
        }

        // The missile starts only after it has been added to the manager.
        missile.Start();
        return missile;
    }

    /// <summary>
    /// Earth comes first, so its sounds and effects head every list.
    /// </summary>
    static readonly Elements[] Order =
    [
        Elements.Earth,
        Elements.Water,
        Elements.Cold,
        Elements.Fire,
        Elements.Lightning,
        Elements.Arcane,
        Elements.Life,
        Elements.Shield,
        Elements.Ice,
        Elements.Steam,
        Elements.Poison
    ];

    /// <summary>
    /// Takes at most the given number of entries and flags only the first.
    /// </summary>
    static IEnumerable<ItemEvent> Damages(IReadOnlyList<DamageEntry> damage, int most)
    {
        return damage.Take(most).Select((d, i) => new DamageEvent(d, i == 0));
    }
}
