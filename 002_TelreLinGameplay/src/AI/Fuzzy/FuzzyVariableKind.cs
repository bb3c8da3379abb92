namespace TelreLin.Gameplay.AI.Fuzzy;

/// <summary>The value of a character condition from <see cref="IAgentFuzzyVariables"/> or a data source.</summary>
public enum FuzzyVariableKind
{
    /// <summary>The distance of the target to the source in a linear value set.</summary>
    DistanceLinear,

    /// <summary>The distance of the target to the source in an exponential value set.</summary>
    DistanceExponential,

    /// <summary>If the target is behind the source.</summary>
    /// <remarks>Used for deflections.</remarks>
    Behind,

    /// <summary>If the target is perceived as a threat to the source.</summary>
    Danger,

    /// <summary>If a status effect is active.</summary>
    HasStatus,

    /// <summary>If the detected visible target is being gripped.</summary>
    /// <remarks>See <see cref="Gripping"/>.</remarks>
    Gripped,

    /// <summary>If the detected visible target is gripping something.</summary>
    Gripping,

    /// <summary>If the detected visible target is entangled.</summary>
    /// <remarks>Distinguishes entanglement from stronger grips.</remarks>
    Entangled,

    /// <summary>The magnitude of the velocity of the target.</summary>
    Speed,

    /// <summary>The cost in damage or ether by which to kill the target.</summary>
    Health,

    /// <summary>The density of friendlies of the target.</summary>
    FriendlyDensity,

    /// <summary>The density of enemies of the target.</summary>
    EnemyDensity,

    /// <summary>The capability dot product of the target.</summary>
    /// <remarks>See <see cref="Factions"/>.</remarks>
    Threat,

    /// <summary>
    /// Values follow declaration order, as none are assigned, so add new kinds at the end to keep
    /// any stored ordinals meaning the same kind.
    /// </summary>
    LineOfSight,
    IsCharacter,
    IsEthereal,
    Resistance,
    Shielded,

    LineOfSightCollision,
    IsShield,
    IsBarrier,

    /// <summary>The accumulated fraction that this character has been held.</summary>
    GripDamageAccumulation,
    GripDamageAccumulationNormalized,

    /// <summary>The presence of the something directly beneath the target.</summary>
    IsOnGround,

    /// <summary>The angle of velocity from the source to the target.</summary>
    Angle,
}
