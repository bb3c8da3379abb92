using System.Linq;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// A target's complete defence against a damaging spell (magicka.cpp:1811,
/// MagickaGame.cs:5916-5964). The <paramref name="Template"/> – an
/// <see cref="Entities.Templates.EntityTemplate"/>'s immutable entries, or
/// <see cref="ResistanceTable.Neutral"/> for a character without one – is
/// shared by every character of a kind, the <paramref name="Staff"/> overrides
/// it per element with the player's temporary bonus and
/// <paramref name="Buffs"/> are the per-character statuses' resistances.
/// Statuses read the defence through <see cref="ForStatus"/> and
/// <see cref="ForbidsStatus"/>.
/// </summary>
public sealed record Defences(
    ResistanceTable Template,
    ResistanceTable? Staff = null,
    IReadOnlyList<Resistance>? Buffs = null)
{
    /// <summary>A character with no defence – for damage with nobody to deal it.</summary>
    public static Defences None { get; } = new(ResistanceTable.Neutral);

    /// <summary>Resists a damage entry as <see cref="Resistances.Apply"/> does.</summary>
    public DamageEntry Resist(DamageEntry damage)
        => Resistances.Apply(damage, Template, Staff, Buffs);

    /// <summary>
    /// Whether the element's statuses are forbidden on whoever holds this
    /// defence – its template entry (entities.h:358).
    /// </summary>
    public bool ForbidsStatus(Elements element) => Template[element].StatusResistance;

    /// <summary>
    /// The multiplier and modifier for an element's statuses: the template's,
    /// multiplied and shifted by the staff's and by every buff covering the
    /// element.
    /// </summary>
    public (float Multiplier, float Modifier) ForStatus(Elements element)
    {
        // Multiplying and adding commute, so the order of template, staff and buffs does not
        // change the result.
        var multiplier = Template[element].Multiplier;
        var modifier = Template[element].Modifier;
        if (Staff is not null)
        {
            multiplier *= Staff[element].Multiplier;
            modifier += Staff[element].Modifier;
        }
        foreach (var buff in Covering(element))
        {
            multiplier *= buff.Multiplier;
            modifier += buff.Modifier;
        }
        return (multiplier, modifier);
    }

    /// <summary>
    /// The lifetime fraction of <paramref name="statuses"/> the spell
    /// actually gets (StatusEffects.cs:1039-1110) – per element of the spell,
    /// the template, staff and covering buffs' multipliers are multiplied and
    /// summed, and their modifiers summed. A frozen target lowers the modifier
    /// by 350 for an earth spell and a greased one doubles the multiplier for
    /// a fire spell. The result is 1 less <c>sum + modifier / 300</c>, clamped
    /// between -1 and 1.
    /// </summary>
    public float ResistanceAgainst(Elements elements, StatusEffects statuses)
    {
        var sum = 0f;
        var modifier = 0f;
        // Each of the 11 bits is one element; only the bits set in the spell are summed.
        for (var index = 0; index < ElementIndex.Count; index++)
        {
            var element = (Elements)(1 << index);
            if ((elements & element) == 0)
            {
                continue;
            }
            var multiplier = Template[element].Multiplier;
            modifier += Template[element].Modifier;
            // The frozen and greased tests look at the whole spell, not this element, so they
            // apply once per matching element. An earth-and-ice spell on a frozen target loses
            // 700.
            modifier -= statuses.HasFlag(StatusEffects.Frozen) && elements.HasFlag(Elements.Earth) ? 350f : 0f;
            multiplier *= statuses.HasFlag(StatusEffects.Greased) && elements.HasFlag(Elements.Fire) ? 2f : 1f;
            if (Staff is not null)
            {
                multiplier *= Staff[element].Multiplier;
                modifier += Staff[element].Modifier;
            }
            foreach (var buff in Covering(element))
            {
                multiplier *= buff.Multiplier;
                modifier += buff.Modifier;
            }
            sum += multiplier;
        }
        // The result lies between 0 and 2. A single neutral element gives 1 - 1 = 0. Multiplier
        // 0.5 with modifier -150 gives 1 - (0.5 - 0.5) = 1. No elements gives 1.
        return 1f - Math.Clamp(modifier / 300f + sum, -1f, 1f);
    }

    /// <summary>
    /// A null buff list covers nothing. Buffs are checked lazily, so a non-finite buff throws only
    /// when it covers the queried element.
    /// </summary>
    private IEnumerable<Resistance> Covering(Elements element)
        => (Buffs ?? []).Where(b => (b.Against & element) == element).Select(Checked);

    // Rejects a buff that is not finite, as Resistances.Apply does.
    private static Resistance Checked(Resistance buff)
    {
        // NaN or infinity would spread through every product and sum.
        if (!float.IsFinite(buff.Multiplier) || !float.IsFinite(buff.Modifier))
        {
            throw new ArgumentOutOfRangeException(nameof(Buffs), buff,
                "a resistance must be finite");
        }
        return buff;
    }
}
