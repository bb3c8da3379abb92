/*
 * Reads per-player event queues from the script node's child elements and plays each queue on that
 * player's character when the action runs. Initialize fills four slots indexed by player id in two
 * passes: first from "playerid…" branches, whose name attribute is resolved to the session player
 * whose avatar is that entity, then from "PlayerN" branches, which take the next free slot.
 * Execute hands each filled slot to the matching player's Character avatar.
 */
using TelreLin.Content.Levels;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using System.IO;
using System.Linq;
using System.Xml;

namespace TelreLin.Engine.Scripting;

public sealed class AvatarMoveAction : ScriptAction
{
    /// <summary>
    /// One queue per player id 0 to 3; a null entry means that player gets no events.
    /// </summary>
    private readonly AiEvent[][] events = new AiEvent[4][];

    public override void Initialize()
    {
        // Clears queues from any earlier Initialize so stale events are not replayed.
        System.Array.Clear(this.events);
        if (this.Node is null)
            return;
        var branches = this.Node.Children.Where(c => c.Type == XmlNodeType.Element).ToArray();
        foreach (var branch in branches.Where(c => c.Name.StartsWith("playerid", System.StringComparison.OrdinalIgnoreCase)))
        {
            var named = Scene.World.Entities.FindByUniqueId(Hash(branch.Attribute("name") ?? ""));
            if (named is null)
                continue;
            var player = Scene.World.Session?.Players.FirstOrDefault(p => p.Avatar == named);
            // Ids of 4 or more would fall outside the array, so such players are skipped; a later
            // branch for the same player overwrites an earlier one.
            if (player is not null && player.Id < 4)
                this.events[player.Id] = ScriptEvents.Read(branch, Scene.Places, Scene.Random);
        }
        foreach (var branch in branches.Where(c => !c.Name.StartsWith("playerid", System.StringComparison.OrdinalIgnoreCase)))
        {
            if (!branch.Name.StartsWith("player", System.StringComparison.OrdinalIgnoreCase) ||
                !char.IsDigit(branch.Name[branch.Name.Length - 1]))
                throw new InvalidDataException($"<avatarMove>: \"{branch.Name}\" is not Player1..Player4");
            // The trailing digit maps to a starting slot, so "Player3" gives 2; if slot 2 is
            // taken, FreeSlot tries 3, then wraps to 0.
            this.events[FreeSlot(branch.Name[branch.Name.Length - 1] - '1')] =
                ScriptEvents.Read(branch, Scene.Places, Scene.Random);
        }
    }

    private int FreeSlot(int slot)
    {
        // Out-of-range starts such as "Player0" (-1) or "Player9" (8) become 0; once all four
        // slots are probed without a free one, the loop keeps failing until it throws.
        for (var i = 0; i <= 40; i++)
        {
            slot = slot is < 0 or > 3 ? 0 : slot;
            if (this.events[slot] is null)
                return slot;
            slot++;
        }
        throw new InvalidDataException("<avatarMove>: more players than slots");
    }

    protected override void Execute()
    {
        foreach (var player in Scene.World.Session?.Players ?? System.Array.Empty<Gameplay.Player>())
            if (player.Id < 4 && player.Avatar is Character character &&
                    this.events[player.Id] is { } queue)
                character.PlayEvents(queue);
    }
}
