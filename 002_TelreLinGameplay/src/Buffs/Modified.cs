/*
 * Three byte-sized values numbered 0 to 2 in declared order, so an unset field reads as HitPoints.
 */
namespace TelreLin.Gameplay.Buffs;

public enum Modified : byte
{
    HitPoints,
    SpellTtl,
    SpellRange
}
