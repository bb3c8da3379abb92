namespace TelreLin.Gameplay.Combat;

[Flags]
public enum DamageResult
{
    /// <summary>
    /// Members are single bits, so one hit can report several outcomes, e.g. Damaged | Killed =
    /// 0x201.
    /// </summary>
    None = 0,

    /// <summary>Hit point damage inflicted.</summary>
    Damaged = 1 << 0,
    Hit = 1 << 1,
    KnockedDown = 1 << 2,
    KnockedBack = 1 << 3,
    Pushed = 1 << 4,
    StatusAdded = 1 << 5,
    StatusRemoved = 1 << 6,
    Healed = 1 << 7,

    /// <summary><see cref="Spells.ShieldProperties.ReflectArmour"/>.</summary>
    Deflected = 1 << 8,

    /// <summary>The target has <see cref="Character.IsDead"/>.</summary>
    Killed = 1 << 9,

    /// <summary><see cref="AttackProperties.Piercing"/>.</summary>
    Pierced = 1 << 10,

    /// <summary><see cref="Killed"/> with <see cref="Character.HitPoints"/> left.</summary>
    OverKilled = 1 << 11,

    /// <summary>The hit left the target at or below zero hit points.</summary>
    Dead = 1 << 12,

    /// <summary><see cref="Dead"/> and torn apart (frozen, or overkilled with blood and gore on).</summary>
    Gibbed = 1 << 13,

    /// <summary>A piercing hit that still cost health through the defences.</summary>
    PiercedShield = 1 << 14,

    /// <summary>A held shield turned the hit; only its status part got through.</summary>
    Blocked = 1 << 15,

    /// <summary>Armour took the whole hit.</summary>
    Absorbed = 1 << 16,

    /// <summary>The target took no health from the hit.</summary>
    Immune = 1 << 17,
}
