/*
 * Converts a parsed character template into an AiProfile. The template's AI weights are copied
 * across unchanged, and each of its abilities becomes a gameplay ability through Ability. Ability
 * first reads the fields that every kind shares, then switches on the concrete content type to
 * read the fields that belong to that kind. An ability type that has no case throws, and the
 * exception escapes From, so no profile is built for that character.
 */
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;

using Source = TelreLin.Content.Magicka;

namespace TelreLin.Engine.Characters;

/// <summary>
/// From the parsed XNB to the gameplay profile: the fuzzy rules are read into terms here,
/// and an unknown ability fails the character that carries it, with a message.
/// </summary>
public static class AiProfiles
{
    /// <summary>
    /// The weights are passed by position, so their order here must follow the parameter order of
    /// the AiProfile constructor. The abilities keep the order they have in the template.
    /// </summary>
    public static AiProfile From(Source.CharacterTemplateContent content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var weights = content.Ai;
        // The spread runs Ability over every entry right away, so an unknown ability fails here.
        return new AiProfile(
            weights.AlertRadius,
            weights.GroupChase,
            weights.GroupSeparation,
            weights.GroupCohesion,
            weights.GroupAlignment,
            weights.GroupWander,
            weights.FriendlyAvoidance,
            weights.EnemyAvoidance,
            weights.SightAvoidance,
            weights.DangerAvoidance,
            weights.AngerWeight,
            weights.DistanceWeight,
            weights.HealthWeight,
            weights.Flocking,
            weights.BreakFreeStrength,
            [.. content.Abilities.Select(Ability)]);
    }

    public static AbilityTemplate Ability(Source.AbilityContent a)
    {
        // The fuzzy expression is null when the template has none; otherwise it is parsed for
        // every kind before the switch. The cast to AbilityTarget does not check the number, so a
        // value with no named member passes through unchanged.
        ArgumentNullException.ThrowIfNull(a);
        (var cooldown, var target, var animations, var expression) =
            (a.Cooldown, (AbilityTarget)a.Target, a.Animations,
             a.Fuzzy is not null ? FuzzyExpression.Parse(a.Fuzzy) : null);

        // Both grip kinds become GripAbility, told apart by FromBehind; the from-behind grip has
        // no drop animation and is never a zombie grip. Damage and confuse grips differ only in
        // Confuse, and ranged abilities always get MathF.PI in that position.
        return a switch
        {
            Source.MeleeAbility m => new MeleeAbility(cooldown, target, expression, animations,
                m.MinRange, m.MaxRange, m.Arc, m.Weapons, m.Rotate),
            Source.RangedAbility r => new RangedAbility(cooldown, target, expression, animations,
                r.MinRange, r.MaxRange, r.Elevation, MathF.PI, r.Accuracy, r.Weapons),
            Source.CastSpellAbility c => new CastSpellAbility(cooldown, target, expression, animations,
                c.MinRange, c.MaxRange, c.Arc, c.ChantSpeed, c.Power, (CastType)c.CastType,
                [.. c.Elements]),
            Source.BlockAbility b => new BlockAbility(cooldown, target, expression, animations,
                b.Arc, b.Shield),
            Source.DashAbility d => new DashAbility(cooldown, target, expression, animations,
                d.MinRange, d.MaxRange, d.Arc,
                new System.Numerics.Vector3(d.Vector.X, d.Vector.Y, d.Vector.Z)),
            Source.JumpAbility j => new JumpAbility(cooldown, target, expression, animations,
                j.MinRange, j.MaxRange, j.Angle, j.Elevation),
            Source.ElementStealAbility s => new ElementStealAbility(cooldown, target, expression, animations,
                s.Range, s.Angle),
            Source.SpecialAbilityAbility s => new SpecialAbilityAbility(cooldown, target, expression,
                animations, s.MinRange, s.MaxRange, s.Angle, s.Weapon),
            Source.RemoveStatusAbility => new RemoveStatusAbility(cooldown, target, expression, animations),
            Source.GripCharacterFromBehindAbility g => new GripAbility(cooldown, target, expression, animations,
                g.MinRange, g.MaxRange, g.Angle, g.MaxWeight,
                DropAnimation: null, FromBehind: true, Zombie: false),
            Source.PickUpCharacterAbility p => new GripAbility(cooldown, target, expression, animations,
                p.MinRange, p.MaxRange, p.Angle, p.MaxWeight,
                p.DropAnimation, FromBehind: false, p.IsZombieGrip),
            Source.ThrowGripAbility t => new ThrowGripAbility(cooldown, target, expression, animations,
                t.MinRange, t.MaxRange, t.Elevation,
                [.. t.Damages.Select(ItemTemplates.Damage)]),
            Source.DamageGripAbility => new GripActionAbility(cooldown, target, expression, animations,
                Confuse: false),
            Source.ConfuseGripAbility => new GripActionAbility(cooldown, target, expression, animations,
                Confuse: true),
            _ => throw new InvalidDataException($"an unknown ability {a.GetType().Name}")
        };
    }
}
