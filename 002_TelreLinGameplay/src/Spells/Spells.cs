using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace TelreLin.Gameplay.Spells;

/// <summary>
/// The glow colours of the elements and the colour of a spell's mixture of them.
/// </summary>
public static class SpellColours
{
    /// <summary>The glow colour of the arcane element.</summary>
    public static readonly Vector3 Arcane = new(2.0f, 0.4f, 0.6f);

    /// <summary>The glow colour of the life element.</summary>
    public static readonly Vector3 Life = new(0.2f, 1.6f, 0.2f);

    /// <summary>The glow colour of the lightning element.</summary>
    public static readonly Vector3 Lightning = new(0.75f, 0.5f, 1.0f);

    /// <summary>The glow colour of the fire element.</summary>
    public static readonly Vector3 Fire = new(1.8f, 0.6f, 0.4f);

    /// <summary>The glow colour of the cold element.</summary>
    public static readonly Vector3 Cold = new(1.0f, 1.0f, 1.4f);

    /// <summary>The glow colour of water.</summary>
    public static readonly Vector3 Water = new(0.0f, 0.7f, 1.3f);

    /// <summary>The glow colour of the ice element.</summary>
    public static readonly Vector3 Ice = new(0.8f, 0.9f, 1.4f);

    /// <summary>The glow colour of the earth element.</summary>
    public static readonly Vector3 Earth = new(0.3f, 0.2f, 0.1f);

    /// <summary>The glow colour of the shield element.</summary>
    public static readonly Vector3 Shield = new(2.0f, 1.5f, 1.0f);

    /// <summary>
    /// The colour of what a set of ingredients makes: the mean of the ingredients' colours, lightning and fire
    /// weighted by their magnitude and every other ingredient that is present counting once. Steam and poison add
    /// nothing; a spell without any coloured ingredient is black.
    /// </summary>
    public static Vector3 Of(Spell spell)
    {
        var sum = Vector3.Zero;
        var weight = 0f;

        // Only a positive amount adds to the mean, so zero or negative ingredients do not pull the
        // colour toward black.
        void Add(Vector3 colour, float amount)
        {
            if (amount > 0f)
            {
                sum += colour * amount;
                weight += amount;
            }
        }

        // Lightning and fire count by magnitude; the rest count once. Fire 2 with Cold 1 gives (2
        // × Fire + Cold) / 3, about (1.53, 0.73, 0.73).
        Add(Lightning, spell.Lightning);
        Add(Fire, spell.Fire);
        Add(Cold, Once(spell.Cold));
        Add(Life, Once(spell.Life));
        Add(Arcane, Once(spell.Arcane));
        Add(Water, Once(spell.Water));
        Add(Ice, Once(spell.Ice));
        Add(Earth, Once(spell.Earth));
        Add(Shield, Once(spell.Shield));
        // With no coloured ingredient the result is black, rather than a division by zero.
        return weight <= 0f ? Vector3.Zero : sum / weight;
    }

    /// <summary>
    /// Any positive magnitude counts as 1, however large it is.
    /// </summary>
    private static float Once(float magnitude) => magnitude > 0f ? 1f : 0f;
}

/// <summary>
/// Sound-banks of the spell. Each sound-bank is named by the element of the ingredient and what the spell does, so a
/// mixed spell can play several at once (<see cref="For"/>).
/// </summary>
public static class SpellSounds
{
    // The eleven ingredients in the order their sounds are listed.
    private static readonly Elements[] Order =
    [
        Elements.Earth, Elements.Water, Elements.Cold, Elements.Fire, Elements.Lightning, Elements.Arcane,
        Elements.Life, Elements.Shield, Elements.Ice, Elements.Steam, Elements.Poison,
    ];

    /// <summary>The sound-banks a spell plays, one for each ingredient present that makes a sound for this kind of
    /// spell and cast, weighted by the ingredient's magnitude.</summary>
    public static IReadOnlyList<(string Bank, float Weight)> For(Spell spell, SpellType type, CastType cast)
    {
        var result = new List<(string Bank, float Weight)>();
        // The results follow the fixed Order, not the order of the magnitudes.
        foreach (var element in Order)
        {
            // Order holds only single flags, so the indexer never throws here.
            var magnitude = spell[element];
            // Zero and negative magnitudes make no sound.
            if (magnitude <= 0f)
                continue;
            // A bank name is built from the element and the kind. Fire in a Force cast of a spray
            // plays "spell_fire_spray".
            var kind = Kind(type, cast, element);
            if (kind is not null)
                result.Add(("spell_" + element.ToString().ToLowerInvariant() + "_" + kind, magnitude));
        }
        return result;
    }

    /// <summary>The bank names of a spell's explosion sounds, one bank per ingredient, leaving out the shield's
    /// area bank.</summary>
    public static IEnumerable<string> Blast(Spell spell) =>
        For(spell, SpellType.Spray, CastType.Area).Select(s => s.Item1).Where(c => c != "spell_shield_area");

    /// <summary>The spray bank names of the elements of <paramref name="extras"/>, bar Arcane and Life.</summary>
    public static IEnumerable<string> ExtraSprays(Elements extras) =>
        Order.Where(e => e != Elements.Arcane && e != Elements.Life && (extras & e) != 0)
             .Select(e => "spell_" + e.ToString().ToLowerInvariant() + "_spray");

    // The bank an ingredient of the element plays for this kind of spell and cast, or null where it makes no sound.
    private static string? Kind(SpellType type, CastType cast, Elements element) => type switch
    {
        SpellType.Beam => cast switch
        {
            CastType.Self when element is Elements.Earth or Elements.Ice or Elements.Poison => null,
            CastType.Self => "self",
            CastType.Area or CastType.Weapon => "area",
            CastType.None => "blast",
            CastType.Force => "spray",
            _ => null,
        },
        SpellType.Spray or SpellType.Projectile or SpellType.Shield or SpellType.Magick => cast switch
        {
            CastType.Area or CastType.Self => "area",
            CastType.None => "blast",
            CastType.Force => "spray",
            _ => null,
        },
        SpellType.Lightning => "spray",
        _ => null,
    };
}

/// <summary>
/// Decides what a combination of ingredients is. The first rule that holds claims the spell; only the leftovers
/// make a spray.
/// </summary>
public static class SpellTypes
{
    /// <summary>What a combination of ingredients is: a magick when all elements are set, a push when none are,
    /// then shield, projectile (earth or ice), beam (arcane or life), lightning without steam, and otherwise a
    /// spray.</summary>
    public static SpellType Of(Elements elements)
    {
        // This is checked first because All holds the shield flag and would otherwise be classed
        // as a Shield.
        if (elements == Elements.All)
        {
            return SpellType.Magick;
        }
        if (elements == Elements.None)
        {
            return SpellType.Push;
        }
        // Shield outranks every other element, so shield plus earth is still a Shield.
        if (Any(elements, Elements.Shield))
        {
            return SpellType.Shield;
        }
        // Projectile comes before beam, so earth plus arcane makes a Projectile.
        if (Any(elements, Elements.Earth | Elements.Ice))
        {
            return SpellType.Projectile;
        }

        if (Any(elements, Elements.Arcane | Elements.Life))
        {
            return SpellType.Beam;
        }

        // Steam turns lightning into a spray. Lightning with water stays Lightning.
        if (Any(elements, Elements.Lightning) && !Any(elements, Elements.Steam))
        {
            return SpellType.Lightning;
        }

        // What reaches here is water, cold, fire, steam or poison, or lightning together with
        // steam.
        return SpellType.Spray;
    }

    private static bool Any(Elements set, Elements flags) => (set & flags) != 0;
}

/// <summary>
/// The geometry of a directional spray's cone.
/// </summary>
public static class SprayRules
{
    /// <summary>Half of a spray's cone, in radians (18 degrees a side).</summary>
    public const float HalfAngle = 0.31415927f;

    /// <summary>The longest a spray lasts, in seconds.</summary>
    public const float MaxDuration = 4f;

    /// <summary>How quickly a spray builds up, per second: full after a quarter of a second
    /// (<see cref="BuildUp"/>).</summary>
    public const float BuildUpPerSecond = 4f;

    /// <summary>The range of a spray: 5 plus its spray magnitude.</summary>
    public static float Range(Spell spell) => 5f + spell.TotalSprayMagnitude;

    /// <summary>Half of the cone of a weapon caster's spray, in radians.</summary>
    public const float WeaponHalfAngle = MathF.PI / 2f;

    /// <summary>The radius of a weapon caster's spray.</summary>
    public const float WeaponRadius = 6f;

    /// <summary>How far along its own forward the stream reaches for a range and the free fraction of its path.</summary>
    public static float Reach(float range, float freeFraction) => range * 0.1f * range * freeFraction;

    /// <summary>The radius of a spell's area: ten times its blast size.</summary>
    public static float AreaRadius(Spell spell) => spell.BlastSize * 10f;

    /// <summary>How much of a spray there is at <paramref name="elapsed"/> seconds after it began, from 0 to 1 at
    /// <see cref="BuildUpPerSecond"/>.</summary>
    public static float BuildUp(float elapsed) => Math.Clamp(BuildUpPerSecond * elapsed, 0f, 1f);
}
