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

    // The names below are the same seven conditions, as the callers name them at the moment they
    // fire; the rules (EventGroups) look at no other bits, and the content files store only these.

    /// <summary>A missile leaving its thrower: the item's <see cref="Default"/> events.</summary>
    Activated = Default,

    /// <summary>A swing starting: the item's <see cref="Default"/> events.</summary>
    Begin = Default,

    /// <summary>A spell projectile launched: its <see cref="Default"/> events (the trail).</summary>
    Launch = Default,

    /// <summary>An item held: its <see cref="Default"/> events, which need nothing more to fire.</summary>
    Hold = Default,

    /// <summary>A thrown thing coming down on something: its <see cref="Hit"/> events.</summary>
    Landed = Hit,

    /// <summary>A projectile flying against a wall or a body: its <see cref="Collision"/> events.</summary>
    FlyingAgainstWall = Collision,

    /// <summary>
    /// A missile striking a body, which ends its flight there: both its <see cref="Hit"/> events and
    /// the <see cref="Collision"/> events that need no speed.
    /// </summary>
    Killed = Hit | Collision,

    /// <summary>Every update of a flying missile: its <see cref="Timer"/> events, measured by its time alive.</summary>
    Always = Timer,

    /// <summary>A missile in flight; moving, only its <see cref="Timer"/> runs.</summary>
    Moving = Timer,
}
