using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The equipment slots the scripts name, for <see cref="Character.ItemIn"/>.
/// </summary>
public static class EquipSlot
{
    /// <summary>The weapon hand, where a sword or a wand is wielded.</summary>
    public const int Weapon = Character.WeaponSlot;
}
