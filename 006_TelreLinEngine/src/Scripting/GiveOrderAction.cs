/*
 * Builds a GiveOrderSpec from the action's properties and the events read from its node, then
 * gives it to one named non-player character or to every non-player character in an area.
 * Initialize must run before Execute so the event array is filled. Replay refills Scene.Places
 * from the world's entities before executing again. Each targeted character first releases any
 * attached character and is released from a gripper before the order is given.
 */
using System.IO;
using TelreLin.Content.Levels;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

public sealed class GiveOrderAction : ScriptAction
{
    public string Trigger { get; set; } = "";
    public Order Reaction { get; set; } = Order.Goto;
    public string Animation { get; set; } = "";
    public string IdleAnimation { get; set; } = "";

    public string Id { get; set; } = "";

    public string Type { get; set; } = "";
    public string Area { get; set; } = "";
    public string TargetArea { get; set; } = "";
    public float Speed { get; set; } = 1;

    public string PriorityTarget { get; set; } = "";
    public int PriorityAbility { get; set; } = -1;

    public Order Order { get; set; }
    public ReactTo ReactTo { get; set; }
    public Factions Factions { get; set; }
    public bool Explicit { get; set; }

    /// <summary>
    /// Stays empty until Initialize reads the node; an action without a node gives orders with no
    /// events.
    /// </summary>
    private AiEvent[] events = System.Array.Empty<AiEvent>();

    public override void Replay()
    {
        ReplayOrder();
    }

    public override void Initialize()
    {
        // Rejects NaN and infinite speeds at load time so they never reach the spec.
        if (!float.IsFinite(this.Speed))
            throw new InvalidDataException("<giveOrder>: speed must be finite");
        this.events = this.Node != null ? ScriptEvents.Read(this.Node, this.Scene.Places, Scene.Random) : System.Array.Empty<AiEvent>();

    }

    private void ReplayOrder()
    {
        Scene.Places.Refill(Scene.World.Entities);
        Execute();
    }

    protected override void Execute()
    {
        // Empty names hash to 0 instead of being hashed. An animation of "" or "none" becomes
        // null, so "none" and an unset value are treated alike.
        var spec = new GiveOrderSpec(this.Order,
                                     this.ReactTo,
                                     this.Reaction,
                                     this.PriorityTarget.Length > 0 ? Hash(this.PriorityTarget) : 0,
                                     this.PriorityAbility,
                                     this.Trigger.Length > 0 ? Hash(this.Trigger) : 0,
                                     this.events,
                                     this.TargetArea.Length > 0 ? Hash(this.TargetArea) : 0,
                                     this.Speed,
                                     this.Animation is "" or "none" ? null : this.Animation,
                                     this.IdleAnimation is "" or "none" ? null : this.IdleAnimation);
        // A non-empty Id selects only that entity, and the area, type and faction filters are
        // ignored. Nothing happens if it is not a Character, is a player, or has no Mind.
        if (this.Id.Length > 0)
        {
            if (Scene.World.Entities.FindByUniqueId(Hash(this.Id)) is not Character character || character.IsPlayer)
                return;
            var mind = character.Mind;
            if (mind is null)
                return;
            Free(character);
            // byName tells the mind whether the order came through a named target (true) or an
            // area sweep (false).
            mind.Give(spec, byName: true);
            return;
        }
        // Explicit is passed as the exact-faction flag of ScriptTargets.InArea.
        foreach (var c in ScriptTargets.InArea(this.Scene,
                                                   this.Area,
                                                   this.Type,
                                                   this.Factions,
                                                   this.Explicit))
        {
            // Players and characters without a Mind are skipped; the rest are freed and given the
            // same spec instance.
            if (c is null || c.IsPlayer)
                continue;
            var agent = c.Mind;
            if (agent is null)
                continue;
            Free(c);
            agent.Give(spec, byName: false);
        }
    }

    /// <summary>
    /// Breaks both kinds of holding link so the character is free to act on the new order.
    /// </summary>
    private static void Free(Character character)
    {
        character.ReleaseAttachedCharacter();
        character.ReleaseFromGripper();
    }
}
