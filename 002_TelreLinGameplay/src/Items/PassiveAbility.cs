/*
 * Byte-sized passive abilities with implicit values from 0 (None) upward, so inserting a member
 * shifts every later value.
 */
namespace TelreLin.Gameplay.Items;

public enum PassiveAbility : byte
{
    None,
    ShieldBoost,
    AreaLifeDrain,
    ZombieDeterrent,
    ReduceAggro,
    EnhanceAllyMelee,
    AreaRegeneration,
    InverseArcaneLife,
    Zap,
    BirchSteam,
    WetLightning,
    MoveSpeed,
    Glow,
    Mjolnr,
    Gungner,
    MasterSword,
    DragonSlayer,
}
