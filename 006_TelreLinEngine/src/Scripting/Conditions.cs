using System;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A single condition a trigger evaluates against a character, optionally inverted.
/// </summary>
public abstract class ScriptCondition
{
    /// <summary>
    /// Compares a world value against the expected value by the given method; an unknown
    /// method never holds.
    /// </summary>
    protected static bool Compare<T>(CompareMethod method, T world, T value) where T : IComparable<T> => method switch
    {
        // CompareTo keeps this generic over any comparable type; only the sign of the result
        // matters.
        CompareMethod.Less => world.CompareTo(value) < 0,
        CompareMethod.Equal => world.CompareTo(value) == 0,
        CompareMethod.Greater => world.CompareTo(value) > 0,
        _ => false,
    };

    /// <summary>Hashes a name with the lower-cased legacy string hash.</summary>
    protected static int Hash(string name) => LegacyStringHash.Lower(name);

    /// <summary>
    /// The raw test before Invert is applied; callers go through IsMet.
    /// </summary>
    protected abstract bool Holds(Character sender);

    /// <summary>The scene this condition belongs to.</summary>
    public ScriptScene Scene { get; internal set; }

    /// <summary>Whether the result of the test is inverted.</summary>
    public bool Invert { get; set; }

    /// <summary>
    /// XOR with Invert makes an inverted condition hold exactly when Holds is false, so an inverted
    /// UnknownCondition always passes.
    /// </summary>
    public virtual bool IsMet(Character sender) => Invert ^ Holds(sender);
}

/// <summary>
/// Placeholder for an unrecognized condition tag, kept so the reference is not lost.
/// It never holds.
/// </summary>
sealed class UnknownCondition(string tag) : ScriptCondition
{
    public string Tag { get; } = tag;
    protected override bool Holds(Character sender) => false;
}
