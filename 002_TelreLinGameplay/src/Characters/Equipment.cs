using System.Numerics;
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// A declarative starting-gear list entry: the slot, bone, pose and item
/// a character starts with.
/// </summary>
/// <param name="Slot">The equipment slot, 0 to 7.</param>
/// <param name="Bone">The node the item follows.</param>
/// <param name="Rotation">The XYZ offset pose angles applied after the bone.</param>
/// <param name="Item">The item template to equip.</param>
public sealed record EquipmentTemplate(
    int Slot, string Bone, Vector3 Rotation, ItemTemplate Item)
{
    internal void Validate()
    {
        // Both null checks run before anything else, so a null Item is reported here rather than
        // failing later at Item.Validate().
        ArgumentNullException.ThrowIfNull(Bone);
        ArgumentNullException.ThrowIfNull(Item);
        // The range is 0 to 7 inclusive, so a slot of 8 or any negative value throws.
        if (Slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Slot), Slot, "a slot is 0 to 7");
        }

        // The pose is checked before the item, so a bad rotation is reported even when the item is
        // also invalid.
        CheckRotation(Rotation);
        Item.Validate();
    }

    internal static void CheckRotation(Vector3 rotation)
    {
        // float.IsFinite is false for NaN and both infinities, so one such component rejects the
        // whole vector.
        if (!float.IsFinite(rotation.X) || !float.IsFinite(rotation.Y) || !float.IsFinite(rotation.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(rotation), rotation, "must be finite");
        }
    }
}

/// <summary>
/// A slot's resolved state: the item, its bone, and the cached pose.
/// </summary>
/// <param name="BoneName">Recorded so reskinning can re-resolve it.</param>
/// <param name="Rotation">The pose offset, recorded for the same reason.</param>
/// <param name="Item">The equipped item, or null when the slot is empty.</param>
/// <param name="Bone">The skeleton node the item follows.</param>
/// <param name="Attach">The slot pose in model space.</param>
public sealed record EquipmentSlot(
    string? BoneName, Vector3 Rotation, Item? Item, int Bone, Matrix4x4 Attach)
{
    /// <summary>The empty state of a slot.</summary>
    public static EquipmentSlot Empty { get; } = new(
        null, Vector3.Zero, null, -1, Matrix4x4.Identity);
}

/// <summary>
/// The tunable aim recipe shared by grip throws.
/// </summary>
/// <param name="MinRange">The lower end of the throw range.</param>
/// <param name="MaxRange">The upper end of the throw range.</param>
/// <param name="Elevation">The upward offset, as a fraction of the range.</param>
public readonly record struct GripThrowAim(float MinRange, float MaxRange, float Elevation);

/// <summary>
/// A sound as the content names it: the cue and the sound banks it lives in.
/// </summary>
/// <param name="Cue">The cue name.</param>
/// <param name="Banks">The banks to search.</param>
public sealed record TemplateSound(string Cue, int Banks);
