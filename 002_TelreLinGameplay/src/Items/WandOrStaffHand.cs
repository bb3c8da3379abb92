using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// The equipment slots a caster holds a wand or a staff in, by hand, for <see cref="Character.ItemIn"/>.
/// </summary>
public static class WandOrStaffHand
{
    /// <summary>
    /// The primary hand: the weapon slot, where a sword or a wand is wielded (a staff goes to
    /// <see cref="Character.StaffSlot"/>).
    /// </summary>
    public const int Primary = Character.WeaponSlot;
}
