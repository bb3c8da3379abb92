/*
 * Turns a lightning spell and its cast type into a strike with bolts per second, reach, per-bolt
 * magnitude scale and pattern; the public constants are angles in radians.
 */
namespace TelreLin.Gameplay.Spells;

public sealed record LightningStrike(
    int BoltsPerSecond,
    float Range,
    float MagnitudeScale,
    LightningPattern Pattern);

public static class LightningRules
{
    public const float FirstTargetSector = MathF.PI / 2;
    public const float ChainSector = MathF.PI / 4;

    public const float MissWobble = MathF.PI / 16;

    public const float CircleStep = MathF.PI / 4;

    public static LightningStrike For(Spell spell, CastType cast, bool wet)
    {
        // Range grows with the spell's Lightning amount: a Force cast with Lightning 2 reaches 4 +
        // 1.6 = 5.6, and an Area cast reaches 2 + 0.8 = 2.8.
        var strike = cast switch
        {
            CastType.Force or CastType.Weapon
                => new LightningStrike(8, 4 + 0.8f * spell.Lightning, 0.125f, LightningPattern.Facing),
            CastType.Area
                => new LightningStrike(32, 2 + 0.4f * spell.Lightning, 0.0625f, LightningPattern.Circle),
            CastType.Self
                => new LightningStrike(1, 0, 1, LightningPattern.Self),
            _ => throw new ArgumentOutOfRangeException(nameof(cast), cast, "not a lightning cast"),
        };

        // When wet, a non-Self strike becomes a Circle of range 2 but keeps its bolt rate and
        // scale.
        return wet && strike.Pattern != LightningPattern.Self
            ? strike with { Range = 2, Pattern = LightningPattern.Circle }
            : strike;
    }
}
