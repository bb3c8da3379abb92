namespace TelreLin.Gameplay.Spells;

/// <summary>
/// What happens where two beams meet (see <see cref="Effects.Beam"/>): whether they detonate,
/// and how big the detonation is.
/// </summary>
public static class BeamRules
{
    /// <summary>
    /// The least share of a crossing that sets off a detonation; a beam only grazing the other
    /// passes on.
    /// </summary>
    public const float LeastCrossing = 0.5f;

    /// <summary>The radius of a detonation with a single owner.</summary>
    public const float BaseRadius = 4f;

    /// <summary>How much each further owner adds to the radius.</summary>
    public const float RadiusPerOwner = 1.5f;

    /// <summary>
    /// Whether two beams that meet detonate rather than join: a caster's beam meeting another of
    /// his own, or beams of opposite elements (arcane and life, or the opposites among the
    /// elements they carry, see <see cref="ElementRelations.Opposites"/>). Beams of different
    /// casters that agree join into one, stronger, beam.
    /// </summary>
    /// <param name="sameOwner">Whether the two beams share an owner.</param>
    /// <param name="first">The elements of one beam, arcane included.</param>
    /// <param name="second">The elements of the other.</param>
    /// <param name="crossing">How fully they cross, from 0 (a graze) to 1 (straight through).</param>
    /// <returns>Whether the meeting detonates.</returns>
    public static bool Explode(bool sameOwner, Elements first, Elements second, float crossing)
    {
        if (!(crossing >= LeastCrossing))
        {
            return false;
        }

        // A beam without arcane is a life beam.
        var one = (first & Elements.Arcane) != 0 ? first : first | Elements.Life;
        var other = (second & Elements.Arcane) != 0 ? second : second | Elements.Life;
        return sameOwner || ElementRelations.Opposites(one, other);
    }

    /// <summary>
    /// The radius of a detonation, growing with everyone who fed the two beams: 4 for one owner,
    /// 5.5 for two.
    /// </summary>
    /// <param name="owners">How many owners the two beams had together.</param>
    /// <returns>The blast radius.</returns>
    public static float ExplosionRadius(int owners) => BaseRadius + RadiusPerOwner * Math.Max(0, owners - 1);
}
