/*
 * Self-cast armour values that ShieldRules computes from a spell's Earth and Ice.
 */
namespace TelreLin.Gameplay.Spells;
public sealed record Armour(
    float Hp,
    float Mass,
    float Speed,
    float FlatReduction,
    float DamageFactor,
    float IceBlastMagnitude) : ShieldCast;
