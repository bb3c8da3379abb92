using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.AI.Fuzzy;

/// <summary>
/// A named condition of a formula, read against the world when the formula is weighed: a
/// <see cref="FuzzyVariableKind"/> taken of the target (or of the agent itself, written
/// <c>self.Kind</c>), with the arguments it is given in brackets, e.g. <c>DistanceLinear(0, 10)</c>,
/// <c>HasStatus(Wet)</c> or <c>self.Danger(Fire|Lightning)</c>.
/// </summary>
public sealed class FuzzyVariable : FuzzyExpression
{
    private FuzzyVariable(FuzzyVariableKind kind, FuzzyScope scope, IReadOnlyList<string> arguments)
    {
        Kind = kind;
        Scope = scope;
        Arguments = arguments;
    }

    /// <summary>What is measured.</summary>
    public FuzzyVariableKind Kind { get; }

    /// <summary>Whom it is measured of: the target, or the agent itself.</summary>
    public FuzzyScope Scope { get; }

    /// <summary>The bracketed arguments as written, trimmed.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// Whether the bracket at <paramref name="index"/> opens an argument list, that is, follows a
    /// variable's name directly rather than grouping a part of the formula.
    /// </summary>
    public static bool EndsWithName(string text, int index)
    {
        ArgumentNullException.ThrowIfNull(text);
        return index > 0 && index <= text.Length && (char.IsLetterOrDigit(text[index - 1]) || text[index - 1] == '_');
    }

    /// <summary>
    /// Reads one operand the parser found to be no number. Grouping brackets around it, which the
    /// parser leaves on the slice, are dropped.
    /// </summary>
    public static FuzzyVariable Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var rest = text.Trim().TrimStart('(').Trim();
        var open = rest.IndexOf('(');
        var name = (open < 0 ? rest.TrimEnd(')') : rest[..open]).Trim();
        string[] arguments = [];
        if (open >= 0)
        {
            var close = rest.IndexOf(')', open);
            if (close < 0)
                throw new FormatException("an argument list without its end: " + text);
            arguments = [.. rest[(open + 1)..close].Split(',').Select(a => a.Trim()).Where(a => a.Length > 0)];
        }

        var scope = FuzzyScope.Target;
        var dot = name.IndexOf('.');
        if (dot >= 0)
        {
            if (!Enum.TryParse(name[..dot], true, out scope) || !Enum.IsDefined(scope))
                throw new FormatException($"no scope \"{name[..dot]}\" in {text}");
            name = name[(dot + 1)..];
        }

        // Numeric names are refused: an ordinal would read a number as a variable.
        if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out FuzzyVariableKind kind))
            throw new FormatException($"no variable \"{name}\" in {text}");
        return new FuzzyVariable(kind, scope, arguments);
    }

    public override float Value(in FuzzyArguments args)
    {
        // The self scope measures the agent; the others what it is weighing.
        Entity subject = Scope == FuzzyScope.Self ? args.Self : args.Target;
        var character = subject as Character;
        return Kind switch
        {
            // One argument is the far end, from zero; none reaches to the alert radius.
            FuzzyVariableKind.DistanceLinear => Arguments.Count > 1
                ? FuzzyMath.DistanceLinear(args.Distance, Number(0, 0f), Number(1, 0f))
                : FuzzyMath.DistanceLinear(args.Distance, 0f, Number(0, args.AlertRadius)),
            FuzzyVariableKind.DistanceExponential => Arguments.Count > 1
                ? FuzzyMath.DistanceExponential(args.Distance, Number(0, 0f), Number(1, 0f))
                : FuzzyMath.DistanceExponential(args.Distance, Number(0, args.AlertRadius)),
            // How squarely the agent stands at the target's back: 1 right behind, 0 in front.
            FuzzyVariableKind.Behind => FuzzyMath.Along(args.TargetFacing, args.DeltaNormalized),
            FuzzyVariableKind.Danger => character is null ? 0f : FuzzyMath.Danger(character, args.AlertRadius, Elements(0)),
            FuzzyVariableKind.HasStatus => Truth(character is not null && character.Statuses.Has(FuzzyNames.Status(Text(0)))),
            FuzzyVariableKind.Gripped => Truth(character is { IsGripped: true }),
            FuzzyVariableKind.Gripping => Truth(character is { IsGripping: true }),
            FuzzyVariableKind.Entangled => Truth(character is { IsEntangled: true }),
            FuzzyVariableKind.Speed => subject.Velocity.Length(),
            FuzzyVariableKind.Health => character?.HitPoints ?? 0f,
            FuzzyVariableKind.FriendlyDensity => FuzzyMath.Density(subject.Manager, subject, args.Self.Factions, Number(0, args.AlertRadius), true),
            FuzzyVariableKind.EnemyDensity => FuzzyMath.Density(subject.Manager, subject, args.Self.Factions, Number(0, args.AlertRadius), false),
            FuzzyVariableKind.Threat => character is null || ReferenceEquals(character, args.Self) ? 0f
                : FuzzyMath.Threat(args.Self, character, Elements(0)),
            FuzzyVariableKind.LineOfSight => Truth(!Blocked(args)),
            FuzzyVariableKind.LineOfSightCollision => Truth(Blocked(args)),
            FuzzyVariableKind.IsCharacter => Truth(character is not null),
            FuzzyVariableKind.IsEthereal => Truth(character is { IsEthereal: true }),
            // The share of a hit of these elements that gets through, from 1 - resistance.
            FuzzyVariableKind.Resistance => character is null ? 0f
                : character.Defences.ResistanceAgainst(Elements(0), Combat.StatusEffects.None),
            FuzzyVariableKind.Shielded => Truth(character?.SelfShield is { IsActive: true }),
            FuzzyVariableKind.IsShield => Truth(subject is IShield),
            FuzzyVariableKind.IsBarrier => Truth(subject is Spells.Effects.Barrier),
            FuzzyVariableKind.GripDamageAccumulation => character?.GripDamageAccumulation ?? 0f,
            FuzzyVariableKind.GripDamageAccumulationNormalized => character is null ? 0f
                : character.GripDamageAccumulation / MathF.Max(character.Template.HitTolerance, 1f),
            FuzzyVariableKind.IsOnGround => Truth(character is { Body.IsTouchingGround: true }),
            // How nearly the agent faces the target: 1 straight at it, 0 straight away.
            FuzzyVariableKind.Angle => FuzzyMath.Along(args.SelfFacing, args.DeltaNormalized),
            _ => throw new InvalidOperationException($"no value for {Kind}"),
        };
    }

    public override string ToString() =>
        (Scope == FuzzyScope.Self ? "self." : "") + Kind + (Arguments.Count > 0 ? "(" + string.Join(", ", Arguments) + ")" : "");

    private static float Truth(bool value) => value ? 1f : 0f;

    /// <summary>Whether the level stands between the agent and the target.</summary>
    private static bool Blocked(in FuzzyArguments args) =>
        args.Self.World.CastSegment(args.SelfPosition, args.TargetPosition, null, true) is not null;

    private string Text(int index) =>
        index < Arguments.Count ? Arguments[index] : throw new FormatException($"{Kind} needs argument {index + 1}");

    private float Number(int index, float fallback) =>
        index < Arguments.Count ? float.Parse(Arguments[index], NumberStyles.Float, CultureInfo.InvariantCulture) : fallback;

    /// <summary>The element mask argument; all elements when none is given.</summary>
    private Elements Elements(int index) =>
        index < Arguments.Count ? FuzzyNames.Elements(Arguments[index]) : Spells.Elements.All;
}
