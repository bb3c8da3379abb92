using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// Resisting a damage entry against a defence, as MagickaGame.cs:5916-5964
/// resists damage against its resistance array – including that the
/// element bit is a flag, so a two element entry could draw two lines.
/// </summary>
public static class Resistances
{
    /// <summary>
    /// Resists a damage entry: per element, every template and staff line is
    /// multiplied and shifted unless piercing (only a multiplier above 1 or
    /// a positive modifier survives), then the <paramref name="buffs"/> with
    /// at least one of this entry's elements are applied the same way, their
    /// multipliers kept signed. A negative multiplier flips the sign of the
    /// amount; one on life makes the amount positive.
    /// </summary>
    public static DamageEntry Apply(DamageEntry damage, ResistanceTable template,
        ResistanceTable? staff = null, IEnumerable<Resistance>? buffs = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        var piercing = damage.Attack.HasFlag(AttackProperties.ArmourPiercing);
        // One state collects every line, so template, staff and buffs multiply together and shift
        // the amount in turn.
        var state = new State(damage.Amount);
        for (var i = 0; i < ElementIndex.Count; i++)
        {
            var element = (Elements)(1 << i);
            if ((damage.Element & element) == 0)
            {
                continue;
            }
            // Template and staff multiply by their absolute value, but a negative one still sets
            // the inversion flags.
            state.Resist(template[element], piercing, element == Elements.Life, signed: false);
            if (staff is not null)
            {
                state.Resist(staff[element], piercing, element == Elements.Life, signed: false);
            }
        }
        foreach (var buff in buffs ?? [])
        {
            // Checked before the coverage test, so a non-finite buff throws even when it misses
            // this entry.
            if (!float.IsFinite(buff.Multiplier) || !float.IsFinite(buff.Modifier))
            {
                throw new ArgumentOutOfRangeException(nameof(buffs), buff,
                    "a resistance must be finite");
            }
            // Any shared element is enough here, whereas Defences.Covering needs the whole
            // element.
            if ((buff.Against & damage.Element) != 0)
            {
                state.Resist(buff, piercing, (buff.Against & Elements.Life) != 0, signed: true);
            }
        }
        // The flags are set, never toggled, so two negative lines invert only once. With life, the
        // amount is forced positive instead.
        var amount = state.LifeInverted
            ? MathF.Abs(state.Amount)
            : state.Inverted ? -state.Amount : state.Amount;
        return damage with
        {
            Amount = amount,
            Magnitude = damage.Magnitude * state.Multiplier,
        };
    }

    /// <summary>
    /// Resists a damage entry with the biggest multiplier and the modifier
    /// of every element it has – the anti-magic shield's "resist all
    /// elements of each entry" (StatusEffects.cs:1391-1405).
    /// </summary>
    public static DamageEntry ApplyInclusive(DamageEntry damage, ResistanceTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The sentinel shows that no element was found, and the damage is then returned unchanged.
        var multiplier = float.NegativeInfinity;
        var amount = damage.Amount;
        for (var i = 0; i < ElementIndex.Count; i++)
        {
            var element = (Elements)(1 << i);
            if ((damage.Element & element) == 0)
            {
                continue;
            }
            multiplier = MathF.Max(multiplier, table[element].Multiplier);
            // Every element's modifier is applied in turn, each one stopping at zero.
            amount = Shift(amount, table[element].Modifier);
        }
        return float.IsNegativeInfinity(multiplier)
            ? damage
            : damage with { Amount = amount, Magnitude = damage.Magnitude * multiplier };
    }

    /// <summary>
    /// A shift never crosses zero: 5 with -8 gives 0, and -5 with +8 gives 0. Zero counts as
    /// non-negative, so 0 with +3 gives 3.
    /// </summary>
    private static float Shift(float amount, float modifier) => amount >= 0f
        ? MathF.Max(0f, amount + modifier)
        : MathF.Min(0f, amount + modifier);

    private struct State(float amount)
    {
        public float Amount = amount;
        public float Multiplier = 1f;
        public bool Inverted;
        public bool LifeInverted;

        public void Resist(Resistance resistance, bool piercing, bool life, bool signed)
        {
            // Armour piercing keeps only multipliers above 1 and positive modifiers, so it can
            // only make damage worse for the target.
            if (!piercing || resistance.Multiplier > 1f)
            {
                var negative = resistance.Multiplier < 0f;
                LifeInverted |= negative & life;
                Inverted |= negative;
                Multiplier *= signed ? resistance.Multiplier : MathF.Abs(resistance.Multiplier);
            }
            if (!piercing || resistance.Modifier > 0f)
            {
                Amount = Shift(Amount, resistance.Modifier);
            }
        }
    }
}
