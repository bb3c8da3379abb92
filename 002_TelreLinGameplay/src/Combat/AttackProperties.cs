/*
 * Attack flags stored in a short; each bit is one effect, and values combine bitwise.
 */
namespace TelreLin.Gameplay.Combat;

[Flags]
public enum AttackProperties : short
{
    None = 0,
    Damage = 1 << 0,
    Knockdown = 1 << 1,
    Pushed = 1 << 2,
    /// <summary>
    /// Value 6, both Knockdown and Pushed, so a test for either flag also matches a knockback.
    /// </summary>
    Knockback = Knockdown | Pushed,
    Piercing = 1 << 3,
    ArmourPiercing = 1 << 4,
    Status = 1 << 5,
    Entanglement = 1 << 6,
    Stun = 1 << 7,
    Bleed = 1 << 8
}
