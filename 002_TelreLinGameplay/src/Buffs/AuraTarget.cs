namespace TelreLin.Gameplay.Buffs;

/// <summary>The targeting mode of an Aura.</summary>
public enum AuraTarget : byte
{
    /// <summary>
    /// Friendly is zero, so an unset target defaults to Friendly.
    /// </summary>
    Friendly,
    FriendlyButSelf,
    Enemy,
    All,
    AllButSelf,
    Self,
    Type,
    TypeButSelf,
    Faction,
    FactionButSelf
}
