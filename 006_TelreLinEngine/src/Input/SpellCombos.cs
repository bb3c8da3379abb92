using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Element = TelreLin.Gameplay.Spells.Elements;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>SpellCombos.cs</c>. The controller's spell combos, the elements walked down a tree of a stick's ways.
/// </summary>
/// <remarks>
/// <para>
/// A combo is two ways of a stick long. <see cref="Pairs"/> is the eight combos, one for each element.
/// </para>
/// </remarks>
public sealed class SpellCombos
{
    /// <summary>
    /// Between calls it holds at most one way when only ways from Pairs are given, as each of them
    /// also begins a combo.
    /// </summary>
    private readonly List<ControllerDirection> kept = [];

    /// <summary>
    /// The eight element combos, two ways of a stick each.
    /// </summary>
    public static IReadOnlyDictionary<Element, (ControllerDirection First, ControllerDirection Second)> Pairs { get; } =
        new Dictionary<Element, (ControllerDirection, ControllerDirection)>
        {
            // Each pair must be unique. Leaves is built with ToDictionary, which throws on a
            // repeated pair when the type is first used.
            [Element.Earth] = (ControllerDirection.Up, ControllerDirection.Left),
            [Element.Water] = (ControllerDirection.Left, ControllerDirection.Down),
            [Element.Cold] = (ControllerDirection.Right, ControllerDirection.Down),
            [Element.Fire] = (ControllerDirection.Right, ControllerDirection.Up),
            [Element.Lightning] = (ControllerDirection.Left, ControllerDirection.Up),
            [Element.Arcane] = (ControllerDirection.Down, ControllerDirection.Right),
            [Element.Life] = (ControllerDirection.Down, ControllerDirection.Left),
            [Element.Shield] = (ControllerDirection.Up, ControllerDirection.Right),
        };

    /// <summary>
    /// The elements ending a combo.
    /// </summary>
    private static readonly Dictionary<(ControllerDirection, ControllerDirection), Element> Leaves =
        Pairs.ToDictionary(p => p.Value, p => p.Key);

    /// <summary>
    /// The ways a combo may begin with.
    /// </summary>
    private static readonly HashSet<ControllerDirection> Branches = [.. Pairs.Values.Select(p => p.First)];

    /// <summary>
    /// The ways walked since the last element, newest last.
    /// </summary>
    public IReadOnlyList<ControllerDirection> Kept => kept;

    /// <summary>
    /// Walks on a way of a controller stick, returning the conjured element, or <see cref="Element.None"/>.
    /// </summary>
    /// <param name="direction">The way walked.</param>
    /// <param name="allowed">Whether an element may be conjured.</param>
    /// <returns>The element, or none.</returns>
    public Element Give(ControllerDirection direction, Func<Element, bool> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        kept.Add(direction);
        // start never grows. The oldest way is dropped instead, so the walk always begins at index
        // 0.
        for (int start = 0; start < kept.Count;)
        {
            (var combo, bool branches) = Walk(start);
            if (combo is { } conjured)
            {
                // Cleared before the check, so a combo that is not allowed is used up rather than
                // kept.
                kept.Clear();
                return allowed(conjured) ? conjured : Element.None;
            }
            // A single way that begins a combo waits for the next one.
            if (branches)
                break;
            // Right then Left is no combo: Right is dropped and Left is tried as a new start.
            kept.RemoveAt(0);
        }
        return Element.None;
    }

    /// <summary>
    /// Forgets the ways walked.
    /// </summary>
    public void Clear() => kept.Clear();

    /// <summary>
    /// Walks the combo from the given start, the element it conjures, and whether the walk may continue down a branch.
    /// </summary>
    private (Element? Conjured, bool Branches) Walk(int start)
    {
        if (kept.Count - start is 1)
            return (null, Branches.Contains(kept[start]));
        // Only the first two ways from start are looked up. Right then Down finds Cold.
        return Leaves.TryGetValue((kept[start], kept[start + 1]), out var conjured) ? (conjured, true) : (null, false);
    }
}
