using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Closes the unarmed section <see cref="BeginUnequipWeaponsSectionAction"/> opened
/// (<c>&lt;endUnequipWeaponsSection/&gt;</c>): each avatar gets its own weapon back, the one its
/// template equips it with.
/// </summary>
public sealed class EndUnequipWeaponsSectionAction : ScriptAction
{
    /// <summary>Replaying closes the section again and re-arms the avatars of the restored scene.</summary>
    public override void Replay() => Execute();

    protected override void Execute()
    {
        Scene.Game.UnequipWeaponsSection = false;
        foreach (Character avatar in ScriptTargets.Avatars(Scene).Where(a => !a.IsDead).ToList())
        {
            // An avatar whose template equips no weapon keeps the unarmed one.
            if (avatar.Template.Equipment?.FirstOrDefault(e => e.Slot == EquipSlot.Weapon)?.Item is { } own)
            {
                ScriptItems.Equip(avatar, EquipSlot.Weapon, own);
            }
        }
    }
}
