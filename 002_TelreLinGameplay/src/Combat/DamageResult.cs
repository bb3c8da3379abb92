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
}
