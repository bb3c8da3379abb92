namespace TelreLin.Gameplay.Spells;

/// <summary>All of the finite varying effects in the game that comprise what a <see cref="Magick"/> is.</summary>
/// <remarks>It is what it says.</remarks>
public enum MagickType
{
    /// <summary>
    /// Values follow declaration order; add new members at the end so existing values stay fixed.
    /// </summary>
    None,
    Revive,
    Grease,
    Haste,
    Invisibility,
    Teleport,
    Fear,
    Charm,
    ThunderB,
    Rain,
    Tornado,
    Blizzard,
    MeteorS,
    Conflagration,
    ThunderS,
    TimeWarp,
    Vortex,
    SUndead,
    SElemental,
    SDeath,
    SPhoenix,
    Nullify,
    Corporealize,
    CTD,
    Napalm,
    Portal,
    TractorPull,
    ProppMagick,
    Levitate,
    ChainLightning,
    Confuse,
    Wave,
    PerformanceEnchantment,
    JudgementSpray,
    Amalgameddon,
    /// <summary>
    /// Members after NrOfMagicks have higher values, so a loop bounded by NrOfMagicks never reaches
    /// them.
    /// </summary>
    NrOfMagicks,
    Grow,
    Shrink,
    Etherealize,
    Polymorph,
    Earthquake,
    Votal,
    KnockDownChance,
    /// <summary>Spawn powered by NRP*,* benefit.</summary>
    SummonCross,
    VladZap,
    SpawnSlime,
    SpawnSlimeOverkill,
    GreaseSplash,
    EtherealClone,
    InflictBleedDamage,
    InflictPoisonDamage,

    /// <summary>
    /// The lower bound of the player magicks, which lie strictly between it and <see cref="Laser"/>
    /// (a book holds only those): it is <see cref="None"/>.
    /// </summary>
    ForceControl = None,

    /// <summary>
    /// The upper bound of the player magicks: it is <see cref="NrOfMagicks"/>, past the last one.
    /// </summary>
    Laser = NrOfMagicks
}
