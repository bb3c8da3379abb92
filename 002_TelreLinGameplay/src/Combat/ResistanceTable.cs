using System.Linq;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// One entry per element (magicka.cpp:7099-7102, ResistanceUtility::Neutral) –
/// a template's immutable defaults or a level's immutable global table.
/// Damage is resisted with <see cref="Resistances.Apply"/>.
/// </summary>
public sealed class ResistanceTable
{
    /// <summary>
    /// Each co-op player's 6.66 % of every resistance (magickagame.cpp:2999-3000,
    /// 6733-6736).
    /// </summary>
    public const float PlayerScaling = 0.00666f;

    /// <summary>Players in a game (constants.h:160) – the highest scaling divisor.</summary>
    public const int MaxPlayers = 4;

    /// <summary>The neutral table every character gets without one of its own.</summary>
    public static ResistanceTable Neutral { get; }
        = new(Enumerable.Range(0, ElementIndex.Count)
            .Select(i => new Resistance((Elements)(1 << i))).ToArray());

    /// <summary>
    /// Indexed by ElementIndex and never written after construction; With and ScaledForPlayers
    /// build new arrays.
    /// </summary>
    private readonly Resistance[] entries;

    private ResistanceTable(Resistance[] entries) => this.entries = entries;

    /// <summary>This element's line – exactly one.</summary>
    public Resistance this[Elements element] => entries[Index(element)];

    /// <summary>
    /// A copy with one element replaced – a tiered template's first elements
    /// (magicka.cpp:8859).
    /// </summary>
    public ResistanceTable With(Elements element, float multiplier = 1f, float modifier = 0f,
        bool statusResistance = false)
    {
        // Cloned so that Neutral and shared template tables stay unchanged.
        var values = (Resistance[])entries.Clone();
        values[Index(element)] = new Resistance(element,
            Finite(multiplier, nameof(multiplier)), Finite(modifier, nameof(modifier)),
            statusResistance);
        return new ResistanceTable(values);
    }

    /// <summary>
    /// This table for the given players. One is itself; more divide every
    /// negative value by <c>1 - 0.00666 * (players - 1)</c> and multiply every
    /// other value by it (magickagame.cpp:2999-3000).
    /// </summary>
    public ResistanceTable ScaledForPlayers(int players)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(players, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(players, MaxPlayers);
        if (players == 1)
        {
            // Returns the same instance, not a copy.
            return this;
        }
        // With 4 players, k = 1 - 3 * 0.00666 = 0.98002. A multiplier of 1.5 becomes about
        // 1.47003, and a modifier of -100 becomes about -102.04.
        var k = 1f - (players - 1) * PlayerScaling;
        return new(entries.Select(r => r with
        {
            Multiplier = Scale(r.Multiplier, k),
            Modifier = Scale(r.Modifier, k),
        }).ToArray());
    }

    /// <summary>
    /// Dividing makes a negative value larger in size while positive values shrink; zero stays
    /// zero.
    /// </summary>
    private static float Scale(float value, float k) => value < 0f ? value / k : value * k;

    private static int Index(Elements element)
    {
        // A combined flag or All would have no single entry.
        if (!ElementIndex.IsSingle(element) || element == Elements.All)
        {
            throw new ArgumentException($"{element} is not a single element", nameof(element));
        }
        return ElementIndex.Of(element);
    }

    private static float Finite(float value, string name)
    {
        // Rejects NaN and infinities so a table never holds a non-finite value.
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        }
        return value;
    }
}
