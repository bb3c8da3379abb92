namespace TelreLin.Gameplay.Buffs;

/// <summary>Defines visual effects during an active <see cref="Buff"/>.</summary>
public enum BuffVisual : byte
{
    /// <summary>
    /// None is zero, so a default buff shows no visual.
    /// </summary>
    None,
    Offensive,
    Defensive,
    Special
}
