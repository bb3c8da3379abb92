namespace TelreLin.Content.Magicka;

/// <summary>
/// When an item's or character's event collection fires, stored as one byte. The bits are the
/// gameplay's event triggers, so the engine converts one to the other with a cast.
/// </summary>
[Flags]
public enum EventConditionType : byte
{
    None = 0,
    Default = 1 << 0,
    Hit = 1 << 1,
    Collision = 1 << 2,
    Damaged = 1 << 3,
    Timer = 1 << 4,
    Death = 1 << 5,
    OverKill = 1 << 6,
}
