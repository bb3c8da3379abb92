using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;
using System.Linq;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Equipment helpers for scripts. Slots are indices into the character's equipment array.
/// </summary>
internal static class ScriptItems
{
    // equipment slot indices
    public const int WeaponSlot = 0;
    public const int StaffSlot = 1;

    /// <summary>The wizard item of that name, or else the npc item when allowed.</summary>
    public static ItemTemplate? Find(ScriptScene scene, string name, bool npcToo)
        => scene.Assets?.Item($"data/items/wizard/{name}") ?? (npcToo ? scene.Assets?.Item($"data/items/npc/{name}") : null);

    /// <summary>Wields the item in the slot at its template's bone and orientation; false when
    /// the model lacks the bone.</summary>
    public static bool Equip(Character character, int slot, ItemTemplate item)
    {
        // A bone already set on the held slot wins over the template's entry, and its rotation
        // comes with it.
        EquipmentSlot held = character.Equipment[slot];
        // The template may list no equipment, or none for this slot.
        EquipmentTemplate? template = character.Template.Equipment?.FirstOrDefault(e => e.Slot == slot);
        (string? bone, Vector3 rotation) = held.BoneName is { } boneName ? (boneName, held.Rotation) : template is { } t ? (t.Bone, t.Rotation) : (null, default);
        // With no bone from either source, or a model lacking it, nothing is equipped.
        if (bone == null || !character.HasBone(bone))
        {
            return false;
        }

        character.Equip(slot, new(item), bone, rotation);
        return true;
    }
}
