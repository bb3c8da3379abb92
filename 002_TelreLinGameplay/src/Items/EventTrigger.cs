namespace TelreLin.Gameplay.Items;

/// <summary>Contains the <see cref="PassiveAbility">attribute activation modes.</see></summary>
[Flags]
public enum EventTrigger : byte
{
    /// <summary>
    /// None is zero; triggers are single bits and can be combined on one ability.
    /// </summary>
    None = 0,
    Default = 1 << 0,
    Hit = 1 << 1,
    Collision = 1 << 2,
    Damaged = 1 << 3,
    Timer = 1 << 4,
    Death = 1 << 5,
    OverKill = 1 << 6,
}
