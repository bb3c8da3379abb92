/*
 * Initialize resolves the item name to a template once. Each Execute or Replay then gives every
 * scene avatar a fresh instance of it in its lowest empty slot from 0 to 7, at the named bone with
 * zero rotation. Avatars with no free slot or lacking the bone are skipped.
 */
#region Using Directives

using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;

#endregion

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Attaches a loose item to the first free hand slot of every avatar, at a bone (<c>AddItemToAvatarsAction</c>).
/// </summary>
public sealed class AddItemToAvatarsAction : ScriptAction
{
    public string Item { get; set; } = "";
    public string Bone { get; set; } = "";

    private ItemTemplate? item;

    public override void Replay() => this.Execute();

    public override void Initialize() => this.item = this.Item.Length > 0 ? ScriptItems.Find(this.Scene, this.Item, true) : null;

    protected override void Execute()
    {
        if (this.item is null || this.Bone.Length == 0)
            return;

        foreach (var avatar in ScriptTargets.Avatars(this.Scene))
        {
            // The -1 default marks an avatar whose eight slots are all filled; with slots 0 and 1
            // full, this yields 2.
            var slot = Enumerable.Range(0, 8)
                                 .FirstOrDefault(s => avatar.Equipment[s].Item == null, -1);

            if (slot >= 0 && avatar.HasBone(this.Bone))
            {
                avatar.Equip(slot, new Item(this.item), this.Bone, Vector3.Zero);
            }
        }
    }
}
