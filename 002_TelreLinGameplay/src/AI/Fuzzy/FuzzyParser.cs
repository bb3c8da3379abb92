using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelreLin.Gameplay.AI.Fuzzy;

internal static class FuzzyParser
{
    /// <remarks>
    /// The names an expression spells out in plain text may not contain the operators below: Parse finds
    /// every operator before it reads a single operand.
    /// </remarks>
    private static readonly Dictionary<char, int> Ranks = new()
    {
        ['^'] = 200,
        ['!'] = 150,
        ['*'] = 100,
        ['/'] = 100,
        ['+'] = 50,
        ['-'] = 50,
    };

    public static FuzzyExpression Parse(string text, bool leftToRight)
    {
        var operators = new List<Operator>();
        var depth = 0;
        // An operator inside a function's argument list belongs to the argument, and may not be read as one of the
        // formula's own.
        var inArguments = false;

        // Priority is (depth << 8) | rank, so one bracket deeper outranks any rank. The lowest
        // priority splits first: in "(a+b)*c", '*' (100) is the root over '+' (306).
        for (var i = 0; i < text.Length; ++i)
        {
            var c = text[i];
            if (c == '(')
            {
                if (inArguments) throw new FormatException("a bracket within a function's: " + text);
                inArguments = FuzzyVariable.EndsWithName(text, i);
                ++depth;
            }
            else if (c == ')')
            {
                --depth;
                inArguments = false;
            }
            else if (!inArguments && Ranks.TryGetValue(c, out var rank))
                operators.Add(new Operator(c, i, (depth << 8) | rank));
        }

        var keys = operators.ToArray();
        if (leftToRight)
        {
            // Of two operators with the same priority the later one splits first, so they group from the left.
            Array.Sort(keys, (a, b) => a.Priority != b.Priority ? a.Priority - b.Priority : b.Position - a.Position);
        }
        else
        {
            // Equal priorities stay in whatever order LegacySort leaves them, and that order
            // decides how "a-b-c" groups.
            LegacySort.QuickSort(keys, (a, b) => a.Priority - b.Priority);
        }
        // Read removes each operator from this list once it becomes a node.
        return Read(text, keys.ToList(), 0, text.Length);
    }

    /// <summary>
    /// Reads the slice of the formula that begins at <paramref name="start"/> and runs for a further <paramref name="count"/>
    /// characters: the first remaining operator in it if there is one, and where there isn't, the slice itself — a
    /// constant if it reads as a number, a variable otherwise.
    /// </summary>
    private static FuzzyExpression Read(string text, List<Operator> operators, int start, int count)
    {
        // The list is in splitting order, so the first operator inside the slice is this node's
        // root.
        var index = operators.FindIndex(o => o.Position >= start && o.Position < start + count);
        if (index < 0)
        {
            var expression = text.Substring(start, count);
            // Brackets are stripped and only the first word is tried, so "(0.5)" reads as 0.5.
            if (!float.TryParse(expression.Replace("(", "").Replace(")", "").Trim().Split(' ')[0],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return FuzzyVariable.Read(expression);
            return new FuzzyConstant(number);
        }
        var (symbol, position, _) = operators[index];
        operators.RemoveAt(index);
        var right = Read(text, operators, position + 1, count - (position + 1 - start));
        // '!' keeps only its right side. Because it ranks below '^', "!a^b" reads as !(a^b).
        return symbol != '!'
            ? new FuzzyBinary(symbol, Read(text, operators, start, position - start), right)
            : new FuzzyNot(right);
    }

    private readonly record struct Operator(char Symbol, int Position, int Priority);
}
