/*
 * Membership functions that turn distances, grudges, directions and nearby characters into values
 * for fuzzy formulas to combine, mostly in the 0 to 1 range. Danger sums Threat over each hostile
 * character within the alert radius, and Threat builds on Along and DistanceExponential. Danger
 * and Density both turn a count or sum n into 1 - b^n, so more contributors push the result
 * towards 1.
 */
using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.AI.Fuzzy;

public static class FuzzyMath
{
    /// <summary>
    /// Peaks at 1 halfway between min and max and falls by a factor of ten at either end. With min
    /// -20 and max 20 the value is 1 at 0 and 0.1 at 20, and it keeps shrinking beyond that.
    /// </summary>
    public static float DistanceExponential(float distance, float min, float max)
    {
        var reference = ((double)min + max) * 0.5;
        return (float)Math.Pow(
            Math.Pow(Math.E, -Math.Log(10) / (reference - max)),
            -Math.Abs(distance - reference)
        );
    }

    public static float DistanceExponential(float distance, float max) => DistanceExponential(distance, -max, max);

    /// <summary>
    /// A triangle that is 1 at the midpoint, 0 at min and max, and negative outside them. With min
    /// 0 and max 10, distances 2 and 8 both give 0.4.
    /// </summary>
    public static float DistanceLinear(float distance, float min, float max)
    {
        var reference = (max + min) * 0.5f;
        var factor = 2f / (max - min);
        return distance < reference
            ? (distance - min) * factor
            : (max - distance) * factor;
    }

    public static float Anger(float grudge) => 1 - (float)Math.Pow(0.977237221, grudge);

    /// <summary>
    /// How close two directions are to lining up, 0 opposite and 1 parallel: `(cos(angle) + 1) / 2`.
    /// </summary>
    public static float Along(Vector3 a, Vector3 b) => (Vector3.Dot(a, b) + 1) * 0.5f;

    public static float Density(EntityManager? manager, Entity around, Factions factions, float range, bool friendly)
    {
        if (manager is null) return 1;
        var count = manager.Query(around.Position, range)
            .OfType<Character>()
            .Count(c => !ReferenceEquals(c, around) && (c.Factions & factions) != 0 == friendly);
        return 1 - (float)Math.Pow(0.5, count);
    }

    public static float Threat(Character self, Character threat, Elements elements)
    {
        var direction = self.Position - threat.Position;
        var distance = direction.Length();
        // A distance at or below the threshold, or a NaN one, counts as full threat, and returning
        // here also avoids dividing by zero below.
        if (!(distance > 0.000001f)) return 1;
        direction /= distance;

        if (threat.State == CharacterStates.Attack)
            return Along(direction, threat.Body.Facing) * DistanceExponential(distance, 20);

        var alignment = MathF.Max(Along(direction, threat.Body.Facing), DistanceExponential(distance, 20));
        var spell = threat.SpellQueue.Combine();
        var power = 0f;
        for (var i = 0; i < ElementIndex.Count; ++i)
        {
            var element = (Elements)(1 << i);
            if ((element & elements) == element) power += spell[element];
        }
        power *= 0.2f;
        if (threat.State == CharacterStates.Charge || threat.State == CharacterStates.Cast)
            power = MathF.Pow(power, 0.25f);
        return alignment * power;
    }

    public static float Danger(Character self, float alertRadius, Elements elements)
    {
        var manager = self.Manager;
        if (manager is null) return 1;

        var threat = manager.Query(self.Position, alertRadius, true)
            .OfType<Character>()
            .Where(c => !ReferenceEquals(c, self) && (c.Factions & self.Factions) == 0)
            .Sum(c => Threat(self, c, elements));
        threat += self.Danger;

        if (self.ZapTimer > 0 && (elements & Elements.Lightning) != 0) threat += 1;

        return 1 - (float)Math.Pow(0.25, threat);
    }
}
