/*
 * Leaf and inner nodes of a parsed formula, each evaluated recursively against the same arguments.
 */
using System;

namespace TelreLin.Gameplay.AI.Fuzzy;

public sealed class FuzzyConstant(float value) : FuzzyExpression
{
    public float Number { get; } = value;

    public override float Value(in FuzzyArguments args) => Number;
    public override string ToString() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class FuzzyNot(FuzzyExpression operand) : FuzzyExpression
{
    public FuzzyExpression Operand { get; } = operand;

    /// <summary>
    /// Fuzzy complement, so 0.25 becomes 0.75.
    /// </summary>
    public override float Value(in FuzzyArguments args) => 1 - Operand.Value(args);
    public override string ToString() => "!" + Operand;
}

public sealed class FuzzyBinary(char op, FuzzyExpression left, FuzzyExpression right) : FuzzyExpression
{
    public char Operator { get; } = op;
    public FuzzyExpression Left { get; } = left;
    public FuzzyExpression Right { get; } = right;

    public override float Value(in FuzzyArguments args)
    {
        var left = Left.Value(args);
        var right = Right.Value(args);
        // Both sides are evaluated before the switch. Any operator other than + - * / is treated
        // as a power, and float division by zero yields an infinity or NaN rather than throwing.
        return Operator switch
        {
            '+' => left + right,
            '-' => left - right,
            '*' => left * right,
            '/' => left / right,
            _ => MathF.Pow(left, right),
        };
    }

    /// <summary>
    /// Every binary node is printed in brackets, so the text shows the grouping the parser chose.
    /// </summary>
    public override string ToString() => $"({Left} {Operator} {Right})";
}
