namespace TelreLin.Gameplay.AI;

/// <summary>Used to define who a passive ability shall target.</summary>
public enum AbilityTarget : byte
{
    /// <summary>Shall target the caster, or self.</summary>
    Self = 1,

    /// <summary>Shall target an enemy within range.</summary>
    Enemy = 2,

    /// <summary>Shall target a friendly character within range.</summary>
    Friendly = 3,
}
