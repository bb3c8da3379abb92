/*
 * Derives a projectile volley's launch parameters from the spell's element amounts and the
 * caster's spell power. Force rejects any other spell type and then splits on whether Earth is
 * present. With Earth it makes one stone whose speed, mass and size scale with Earth; otherwise
 * the shard count comes from Ice. Model picks the mesh name from the same amounts, and the small
 * helpers give spread, speed factor and size figures.
 */
namespace TelreLin.Gameplay.Spells;

public sealed record ProjectileVolley(
    int Count,
    float Speed,
    float Mass,
    float Radius,
    float Interval,
    float Lifetime,

    float MagnitudeScale,
    SpellType? RemainderType,


    float RemainderBlastRadius,
    int Pierces,
    string Model);

public static class ProjectileRules
{
    private static readonly string[] EarthModels = ["Earth0", "Earth1", "Earth2", "Earth2", "Earth3"];

    private static readonly string[] IceEarthModels = ["IceEarth0", "IceEarth1", "IceEarth2", "IceEarth2", "IceEarth3"];

    public const float Lifetime = 10;

    public const int BoulderPierces = 25;

    public const float WaveSpeed = 40;

    public const float WaveRange = 15;

    public const float StoneSpeedDivisor = 50;

    public static ProjectileVolley Force(Spell spell, float spellPower)
    {
        if (spell.Type != SpellType.Projectile)
            throw new ArgumentException("not a projectile spell", nameof(spell));

        var element = spell.Element;
        var stone = (element & Elements.Earth) != 0;
        // The cast truncates, so Ice 1.5 gives 4 shards and Ice 0 gives 0; a count of 0 makes
        // interval and magnitude scale 0 below rather than dividing by it.
        var count = stone ? 1 : (int)(3 * spell.Ice);

        var speed = 25 + 85 * spellPower;
        if (stone)
            speed *= 0.5f + 0.5f / spell.Earth;

        var type = SpellTypes.Of(element & ~Elements.Earth);
        var icedStone = stone && (element & Elements.Ice) != 0;
        // Only a stone without Ice gets a remainder blast, sized from the non-earth part of the
        // element; such a stone that gets no blast pierces instead.
        var blastRadius = stone && !icedStone ? spell.BlastSizeAs(type) * Lifetime : 0;
        // For interval, TotalMagnitude 5 with 3 shards gives (0.0875 + 0.2625) / 3 ≈ 0.117.
        return new ProjectileVolley(
            count,
            speed,
            1 + StoneSpeedDivisor * spell.Earth,
            0.075f + 0.075f * spell.Earth,
            count == 0 ? 0 : (0.0875f + spell.TotalMagnitude / 5 * 0.2625f) / count,
            Lifetime,
            count == 0 ? 0 : 1f / count,
            blastRadius > 0 ? type : null,
            blastRadius,
            stone && !icedStone && blastRadius <= 0 ? BoulderPierces : 0,
            Model(spell));
    }

    /// <summary>
    /// Power 0 gives a quarter-pi spread, and power 1 gives none.
    /// </summary>
    public static float Spread(float spellPower) => MathF.PI / 4 * (1 - spellPower);

    public static float OtherSpeedFactor(float random) => 1.25f + 0.75f * random;

    public static float AreaRadius(Spell spell) => spell.BlastSize * Lifetime;

    public static float IceBladeLength(Spell spell) => 3.75f + 1.25f * spell.Ice;

    private static string Model(Spell spell)
    {
        int earthTier = (int)spell.Earth, iceTier = (int)spell.Ice;
        var stone = (spell.Element & Elements.Earth) != 0;
        var icedStone = (spell.Element & Elements.Ice) != 0;
        // Iced stones index by combined tiers, so Earth 2 with Ice 1 gives IceEarth2. Every index
        // is clamped to its table.
        return stone
            ? icedStone
                ? IceEarthModels[Math.Clamp(iceTier + earthTier - 1, 0, IceEarthModels.Length - 1)]
                : EarthModels[Math.Clamp(earthTier - 1, 0, EarthModels.Length - 1)]
            : "Ice3";
    }
}
