/*
 * Explicit ids are looked up once in Initialize, while the two default ids are resolved per avatar
 * from its template's equipment. Execute and Replay share Assign and differ only in whether the
 * attack animation plays. Dead avatars are skipped, and a staff goes to slot 1, anything else to
 * slot 0.
 */
#region Using Directives

using System.IO;
using TelreLin.Content;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;

#endregion

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Gives avatars a chosen weapon/staff (<c>AssignItemAction</c>): a staff or weapon by id,
/// or the avatar's own default.
/// </summary>
public sealed class AssignItemAction : ScriptAction
{
    public const string DefaultStaff = "staff_default";
    public const string DefaultWeapon = "weapon_default";

    public string Id { get; set; } = "";
    public string Area { get; set; } = "all";
    public int Player { get; set; }
    public string Animation { get; set; } = "";

    private ItemTemplate? item;

    public override void Initialize()
    {
        // The default items are resolved per avatar at run time (Own); an explicit item is looked up here.
        if (Id is not (DefaultStaff or DefaultWeapon) && this.Scene.Assets is not null)
        {
            // When the scene has no Assets, item stays null, so an explicit id equips nothing.
            this.item = ScriptItems.Find(this.Scene, this.Id, false)
                        ?? throw new InvalidDataException($"<assignItem id=\"{this.Id}\">: no such item");
        }
    }

    public override void Replay() => this.Assign(animate: false);

    protected override void Execute() => this.Assign(animate: true);

    private void Assign(bool animate)
    {
        IEnumerable<Character> avatars;

        // Player 1 to 4 targets that session player, and Player 0 with another Area targets the
        // first player character in that area. Any other Player yields nobody.
        if (this.Area != "all" || this.Player != 0)
        {
            if (this.Player is >= 1 and <= 4)
            {
                // Session players are zero-based, so Player 2 matches Id 1; a missing session
                // gives an empty list.
                avatars = this.Scene.World.Session?.Players.Where(p => p is { Playing: true, Avatar: not null }
                                                                       && p.Id == this.Player - 1)
                                                  .Select(p => p.Avatar!) ?? [];
            }
            else
            {
                var area = this.Player == 0 ? this.Scene.Places.Area(Hash(this.Area)) : null;
                avatars = area is null ? [] : area.Characters.Where(c => c.IsPlayer).Take(1);
            }
        }
        else
        {
            avatars = ScriptTargets.Avatars(this.Scene);
        }

        foreach (var avatar in avatars.Where(a => !a.IsDead).ToList())
        {
            var (slot, template) = this.Id switch
            {
                DefaultStaff => (1, Own(avatar, slot: 1)),
                DefaultWeapon => (0, Own(avatar, slot: 0)),
                _ => (this.item?.WeaponClass == WeaponClass.Staff ? 1 : 0, this.item),
            };

            // The animation plays only if a template exists, Equip reports success, and the call
            // came from Execute.
            if (template is not null && ScriptItems.Equip(avatar, slot, template) && animate
                && this.Animation is not ("" or "none"))
            {
                avatar.PlayAttack(this.Animation, true);
            }
        }

        // Null when the template lists no equipment or nothing for that slot, which leaves the
        // avatar untouched.
        static ItemTemplate? Own(Character avatar, int slot) => avatar.Template.Equipment
            ?.FirstOrDefault(e => e.Slot == slot)?.Item;
    }
}
