using System;
using System.Text;

namespace TelreLin.Gameplay.Spells;

/// <summary>
/// A spell: the magnitudes of its eleven ingredients and the magick it performs, if any. Immutable.
/// </summary>
public readonly struct Spell(
    float earth = 0f, float water = 0f, float cold = 0f, float fire = 0f, float lightning = 0f, float arcane = 0f,
    float life = 0f, float shield = 0f, float ice = 0f, float steam = 0f, float poison = 0f) : IEquatable<Spell>
{
    /// <summary>Earth magnitude.</summary>
    public float Earth { get; init; } = earth;
    /// <summary>Water magnitude.</summary>
    public float Water { get; init; } = water;
    /// <summary>Cold magnitude.</summary>
    public float Cold { get; init; } = cold;
    /// <summary>Fire magnitude.</summary>
    public float Fire { get; init; } = fire;
    /// <summary>Lightning magnitude.</summary>
    public float Lightning { get; init; } = lightning;
    /// <summary>Arcane magnitude.</summary>
    public float Arcane { get; init; } = arcane;
    /// <summary>Life magnitude.</summary>
    public float Life { get; init; } = life;
    /// <summary>Shield magnitude.</summary>
    public float Shield { get; init; } = shield;
    /// <summary>Ice magnitude.</summary>
    public float Ice { get; init; } = ice;
    /// <summary>Steam magnitude.</summary>
    public float Steam { get; init; } = steam;
    /// <summary>Poison magnitude.</summary>
    public float Poison { get; init; } = poison;
    /// <summary>The magick this spell performs, or <see cref="MagickType.None"/>.</summary>
    public MagickType Magick { get; init; } = MagickType.None;

    /// <summary>The elemental flags of a <see cref="Spell"/>; all of them for a magick.</summary>
    public Elements Element
    {
        get
        {
            // A magick reports every flag, so SpellTypes.Of makes it a Magick whatever its
            // magnitudes are.
            if (Magick != MagickType.None)
            {
                return Elements.All;
            }
            // A flag is set only for a strictly positive magnitude; a zero or negative magnitude
            // leaves it off.
            return Flag(Earth, Elements.Earth)
                 | Flag(Water, Elements.Water) | Flag(Cold, Elements.Cold) | Flag(Fire, Elements.Fire)
                 | Flag(Lightning, Elements.Lightning) | Flag(Arcane, Elements.Arcane) | Flag(Life, Elements.Life)
                 | Flag(Shield, Elements.Shield) | Flag(Ice, Elements.Ice) | Flag(Steam, Elements.Steam)
                 | Flag(Poison, Elements.Poison);
        }
    }

    /// <summary>The total magnitude (sum of all magnitudes).</summary>
    public float TotalMagnitude => Earth + Water + Cold + Fire + Lightning + Arcane + Life + Shield + Ice
                                 + Steam + Poison;

    /// <summary>The total spray magnitude used by <see cref="SprayRules.Range"/>.</summary>
    public float TotalSprayMagnitude => Fire + Cold + Steam + Water + Poison;

    /// <summary>What these ingredients make: see <see cref="SpellTypes.Of"/>.</summary>
    public SpellType Type => SpellTypes.Of(Element);

    /// <summary>The size of an explosion or impact made by this spell, as its own type.</summary>
    public float BlastSize => BlastSizeAs(Type);

    /// <summary>The blast this spell would make as <paramref name="type"/>: the square root of a fifth of the
    /// strongest ingredient that counts for that type, or 0 for types that make no blast.</summary>
    public float BlastSizeAs(SpellType type)
    {
        // Only the strongest ingredient for the type counts, not the sum. For a projectile with
        // Earth 20 and Ice 5 the blast is sqrt(20 / 5) = 2.
        var magnitude = type switch
        {
            // Life does not reach a spray's blast.
            SpellType.Spray => MathF.Max(Steam, MathF.Max(Fire, MathF.Max(Cold, MathF.Max(Water, Poison)))),
            SpellType.Projectile => MathF.Max(Earth, Ice),
            SpellType.Beam => MathF.Max(Arcane, Life),
            _ => 0f,
        };
        // A negative magnitude is clamped to 0, so the square root gives a blast of 0 rather than
        // NaN.
        return MathF.Sqrt(MathF.Max(magnitude, 0f) / 5f);
    }


    /// <summary>Copy with the magnitudes scaled so the total is 1.</summary>
    public Spell Normalized()
    {
        var total = TotalMagnitude;
        // A total of zero or less returns the spell unchanged, so there is no division by zero.
        // For Earth 1 and Fire 3 the result is Earth 0.25 and Fire 0.75.
        return total <= 0f ? this : this with
        {
            Earth = Earth / total, Water = Water / total, Cold = Cold / total, Fire = Fire / total,
            Lightning = Lightning / total, Arcane = Arcane / total, Life = Life / total,
            Shield = Shield / total, Ice = Ice / total, Steam = Steam / total, Poison = Poison / total,
        };
    }

    /// <summary>The magnitude of a single element.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="element"/> is not a single element.</exception>
    public float this[Elements element] => element switch
    {
        Elements.Earth => Earth,
        Elements.Water => Water,
        Elements.Cold => Cold,
        Elements.Fire => Fire,
        Elements.Lightning => Lightning,
        Elements.Arcane => Arcane,
        Elements.Life => Life,
        Elements.Shield => Shield,
        Elements.Ice => Ice,
        Elements.Steam => Steam,
        Elements.Poison => Poison,
        _ => throw new ArgumentOutOfRangeException(nameof(element), element, "not a single element"),
    };

    /// <summary>A spell with one magnitude of each of the given single elements.</summary>
    public static Spell Of(Elements elements)
    {
        // Each of the eleven single flags that is set gives 1. Any other bits in the argument are
        // ignored.
        float One(Elements flag) => (elements & flag) == flag ? 1f : 0f;
        return new Spell(
            One(Elements.Earth), One(Elements.Water), One(Elements.Cold), One(Elements.Fire),
            One(Elements.Lightning), One(Elements.Arcane), One(Elements.Life), One(Elements.Shield),
            One(Elements.Ice), One(Elements.Steam), One(Elements.Poison));
    }

    /// <summary>A magick being performed.</summary>
    public static Spell OfMagick(MagickType magick) => new() { Magick = magick };

    /// <summary>Adds two sets of ingredients.</summary>
    /// <remarks>
    /// Earth and lightning cancel each other, as do cold and fire, and life cancels poison. Ice melted by fire and
    /// steam cooled by cold turn into water; water then turns fire into steam and cold into ice.
    /// </remarks>
    public static Spell operator +(Spell a, Spell b)
    {
        // Every step below works on these summed magnitudes. The trades later on use the raw sums,
        // not the amounts left after cancelling.
        var earth = a.Earth + b.Earth; var water = a.Water + b.Water; var cold = a.Cold + b.Cold;
        var fire = a.Fire + b.Fire; var lightning = a.Lightning + b.Lightning;

        var arcane = a.Arcane + b.Arcane; var life = a.Life + b.Life; var shield = a.Shield + b.Shield;

        var ice = a.Ice + b.Ice; var steam = a.Steam + b.Steam; var poison = a.Poison + b.Poison;

        // At most one side of each cancelling pair stays positive. Earth 3 with Lightning 1 leaves
        // Earth 2 and Lightning 0.
        var earthLeft = MathF.Max(earth - lightning, 0f);
        var coldLeft = MathF.Max(cold - fire, 0f);
        var fireLeft = MathF.Max(fire - cold, 0f);
        var lightningLeft = MathF.Max(lightning - earth, 0f);

        // Life is kept in full; only poison is reduced by it.
        poison = MathF.Max(poison - life, 0f);

        // This gathers what becomes the result's water. It goes into the Water slot of the new
        // spell.
        var steamBonus = 0f;
        // Ice and fire trade unit for unit into water. Ice 2 with Fire 1 gives 1 water and leaves
        // Ice 1.
        if (ice > 0f && fire > 0f)
        {
            var traded = MathF.Min(ice, fire);
            steamBonus += traded;
            fireLeft -= traded;
            ice -= traded;
        }

        // Steam and cold trade the same way. Steam 1 with Cold 3 gives 1 water and leaves Steam 0.
        if (steam > 0f && cold > 0f)
        {
            var traded = MathF.Min(steam, cold);
            steamBonus += traded;
            coldLeft -= traded;
            steam -= traded;
        }

        // Water already present joins the pool before it turns fire and cold into steam and ice.
        steamBonus += water;

        // Water turns fire into steam. Water 2 with Fire 1 adds 1 steam and takes 1 out of the
        // water pool.
        var traded1 = MathF.Min(water, fire);
        steam += traded1;
        steamBonus -= traded1;
        fireLeft -= traded1;

        // This uses the full summed water again, not what is left after the fire trade. So water
        // can turn both fire and cold.
        var traded2 = MathF.Min(water, cold);
        ice += traded2;
        steamBonus -= traded2;
        coldLeft -= traded2;

        // The result is built from magnitudes alone, so its Magick is always None.
        return new Spell(earthLeft, steamBonus, coldLeft, fireLeft, lightningLeft, arcane, life, shield, ice, steam, poison);
    }

    /// <summary>Whether two spells have the same magnitudes and magick.</summary>
    public static bool operator ==(Spell left, Spell right) => left.Equals(right);

    /// <summary>Whether two spells differ in a magnitude or the magick.</summary>
    public static bool operator !=(Spell left, Spell right) => !(left == right);

    /// <inheritdoc />
    public bool Equals(Spell other) =>
        Earth.Equals(other.Earth) && Water.Equals(other.Water) && Cold.Equals(other.Cold)
        && Fire.Equals(other.Fire) && Lightning.Equals(other.Lightning) && Arcane.Equals(other.Arcane)
        && Life.Equals(other.Life) && Shield.Equals(other.Shield) && Ice.Equals(other.Ice)
        && Steam.Equals(other.Steam) && Poison.Equals(other.Poison) && Magick.Equals(other.Magick);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is Spell other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash combines the same twelve fields that Equals compares. It relies on C#'s default
        // unchecked arithmetic, where integer overflow wraps.
        const int factor = -1521134295;
        var hash = Earth.GetHashCode();
        hash = hash * factor + Water.GetHashCode();
        hash = hash * factor + Cold.GetHashCode();
        hash = hash * factor + Fire.GetHashCode();
        hash = hash * factor + Lightning.GetHashCode();
        hash = hash * factor + Arcane.GetHashCode();
        hash = hash * factor + Life.GetHashCode();
        hash = hash * factor + Shield.GetHashCode();
        hash = hash * factor + Ice.GetHashCode();
        hash = hash * factor + Steam.GetHashCode();
        hash = hash * factor + Poison.GetHashCode();
        return hash * factor + Magick.GetHashCode();
    }

    /// <summary>
    /// Only a strictly positive magnitude sets the flag.
    /// </summary>
    private static Elements Flag(float magnitude, Elements flag) => magnitude > 0f ? flag : Elements.None;

    /// <summary>Formats the spell.</summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Spell");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Element, Type and BlastSize are worked out again on every call.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Earth = ");
        builder.Append(Earth);
        builder.Append(", Water = ");
        builder.Append(Water);
        builder.Append(", Cold = ");
        builder.Append(Cold);
        builder.Append(", Fire = ");
        builder.Append(Fire);
        builder.Append(", Lightning = ");
        builder.Append(Lightning);
        builder.Append(", Arcane = ");
        builder.Append(Arcane);
        builder.Append(", Life = ");
        builder.Append(Life);
        builder.Append(", Shield = ");
        builder.Append(Shield);
        builder.Append(", Ice = ");
        builder.Append(Ice);
        builder.Append(", Steam = ");
        builder.Append(Steam);
        builder.Append(", Poison = ");
        builder.Append(Poison);
        builder.Append(", Magick = ");
        builder.Append(Magick);
        builder.Append(", Element = ");
        builder.Append(Element);
        builder.Append(", TotalMagnitude = ");
        builder.Append(TotalMagnitude);
        builder.Append(", TotalSprayMagnitude = ");
        builder.Append(TotalSprayMagnitude);
        builder.Append(", Type = ");
        builder.Append(Type);
        builder.Append(", BlastSize = ");
        builder.Append(BlastSize);
        return true;
    }
}
