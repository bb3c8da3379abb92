using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Element = TelreLin.Gameplay.Spells.Elements;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>ElementCooldowns.cs</c>. The element keys' cooldowns, one for each element.
/// </summary>
/// <remarks>
/// <para>
/// Each element has its cooldown — an eighth of a second a press.
/// </para>
/// </remarks>
public sealed class ElementCooldowns
{
    /// <summary>
    /// The seconds an element may not be conjured from the keys once it has been.
    /// </summary>
    public const float Cooldown = 0.125f;

    /// <summary>
    /// Only single-bit elements up to Shield are kept. An element outside them reads 0 in CanCast,
    /// so it is never cooling until Start adds it.
    /// </summary>
    private readonly Dictionary<Element, float> left =
        Enum.GetValues<Element>().Where(e => e > 0 && (int)e <= (int)Element.Shield && BitOperations.IsPow2((int)e))
            .ToDictionary(e => e, _ => 0f);

    /// <summary>
    /// True when an element may be conjured from the keys — not being disabled from the scripts, and its cooldown run down.
    /// </summary>
    public bool CanCast(Element element, Element disabled) => (element & disabled) is 0 && left.GetValueOrDefault(element) <= 0;

    /// <summary>
    /// Starts an element cooling.
    /// </summary>
    public void Start(Element element) => left[element] = Cooldown;

    /// <summary>
    /// Runs every cooldown down.
    /// </summary>
    public void Update(float dt)
    {
        // Not clamped at 0, and CanCast counts any value at or below 0 as run down. At 1/60 s a
        // frame, 0.125 is gone after 8 frames.
        foreach (var element in left.Keys)
            left[element] -= dt;
    }

    /// <summary>
    /// Forgets every cooldown.
    /// </summary>
    public void Reset()
    {
        foreach (var element in left.Keys)
            left[element] = 0;
    }
}
