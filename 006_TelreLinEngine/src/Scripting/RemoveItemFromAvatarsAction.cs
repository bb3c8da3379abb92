#region Using Directives

using TelreLin.Gameplay.Items;

#endregion

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Takes a hand item back off every avatar that holds it (<c>RemoveItemFromAvatarsAction</c>),
/// restoring the avatar's default in that slot where it had one.
/// </summary>
public sealed class RemoveItemFromAvatarsAction : ScriptAction
{
    public string Item { get; set; } = "";

    public override void Replay() => this.Execute();

    protected override void Execute()
    {
        // Compare by template id: the live items are item instances, not templates.
        foreach (var avatar in ScriptTargets.Avatars(this.Scene))
        {
            // All eight slots are checked, so every held copy is removed.
            for (var slot = 0; slot < 8; slot++)
            {
                var item = avatar.Equipment[slot].Item;

                // Ids match ignoring case.
                if (item is null || !string.Equals(item.Template.Id, this.Item, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The avatar's own default for that slot comes back with its bone and rotation;
                // with none, the slot is left empty.
                var restore = avatar.Template.Equipment?.FirstOrDefault(e => e.Slot == slot);

                if (restore is not null)
                {
                    avatar.Equip(slot, new Item(restore.Item), restore.Bone, restore.Rotation);
                }
                else
                {
                    avatar.Unequip(slot);
                }
            }
        }
    }
}
