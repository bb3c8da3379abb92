using System;

namespace TelreLin.Gameplay.AI.Fuzzy;

public abstract class FuzzyExpression
{
    public abstract float Value(in FuzzyArguments args);

    /// <summary>
    /// Parses a formula into a tree that can be evaluated against the state of the world.
    /// </summary>
    public static FuzzyExpression Parse(string text, bool leftToRight = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        // When leftToRight is false, equal-priority operators group as LegacySort leaves them.
        // When true, they group from the left.
        return FuzzyParser.Parse(text, leftToRight);
    }
}
