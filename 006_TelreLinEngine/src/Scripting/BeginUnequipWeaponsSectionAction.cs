using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Opens a section of the level the avatars play unarmed (<c>&lt;beginUnequipWeaponsSection/&gt;</c>):
/// every avatar is given the unarmed weapon, and while the section is in force the level takes back
/// any other weapon an avatar gets (<see cref="PlayedLevel"/> calls <see cref="Disarm"/> every tick)
/// until <see cref="EndUnequipWeaponsSectionAction"/> closes it.
/// </summary>
public sealed class BeginUnequipWeaponsSectionAction : ScriptAction
{
    /// <summary>The wizard item an unarmed avatar holds in its weapon hand.</summary>
    public const string Unarmed = "data/items/wizard/weapon_unarmed";

    /// <summary>Replaying opens the section again and disarms the avatars of the restored scene.</summary>
    public override void Replay() => Execute();

    protected override void Execute()
    {
        Scene.Game.UnequipWeaponsSection = true;
        Disarm(Scene.Assets, ScriptTargets.Avatars(Scene));
    }

    /// <summary>
    /// Puts the unarmed weapon in the weapon hand of each of <paramref name="avatars"/>. Without
    /// script assets, or without the unarmed item among them, nothing changes.
    /// </summary>
    /// <param name="assets">Where the unarmed item is loaded from.</param>
    /// <param name="avatars">The avatars to disarm.</param>
    public static void Disarm(IScriptAssets? assets, IEnumerable<Character> avatars)
    {
        ArgumentNullException.ThrowIfNull(avatars);
        if (assets?.Item(Unarmed) is not { } unarmed)
        {
            return;
        }
        // The list is taken first, so equipping cannot change what is being walked.
        foreach (Character avatar in avatars.Where(a => !a.IsDead).ToList())
        {
            ScriptItems.Equip(avatar, EquipSlot.Weapon, unarmed);
        }
    }
}
