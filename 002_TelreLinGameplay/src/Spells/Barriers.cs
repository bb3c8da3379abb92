/*
 * Barrier settings ShieldRules returns for mixed, non-self shield casts that aren't mines.
 */
namespace TelreLin.Gameplay.Spells;
public sealed record Barriers(
    BarrierLayout Layout,
    bool Solid,
    float Hp,
    int Armor,
    float DecayPerSecond,
    float SegmentRadius,
    float ArcCentreBack,
    float RingRadius,
    int LineCount,
    float LineStep) : ShieldCast;
