using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells;

/// <summary>What a shield cast came out as, if it is one.</summary>
public abstract record ShieldCast;

/// <summary>Aura of Protection — a protective barrier around the caster.</summary>
public sealed record PureShield(ShieldShape Shape, float Radius, float Hp, float Offset) : ShieldCast;

/// <summary>Bubble Shield — hit points against offensive spells, decaying
/// over time.</summary>
public sealed record Bubble(float Hp, float DecayPerSecond) : ShieldCast;

/// <summary>Mines — a Barrier cast whose mines wait until something comes
/// within MineRadius; then the fuse runs and the blast reaches BlastRadius.</summary>
public sealed record Mines(BarrierLayout Layout, int LineCount, float LineStep,
    float MineRadius, float Fuse, float BlastRadius, float OwnerRange) : ShieldCast;
