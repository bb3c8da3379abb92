/*
 * Fires another scene trigger by its hashed name, passing on the character that set this action
 * off. OnTrigger queues each sender and each Execute dequeues one, so delayed runs pair with
 * senders in arrival order. The queue is copied into the save tag and refilled from it on load.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System.Collections.Generic;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Fires a named script trigger, with the sender kept FIFO for the delayed execution.
/// </summary>
public sealed class ExecuteTriggerAction : ScriptAction
{
    public string Trigger { get; set; } = "";

    private readonly Queue<Character> senders = new();

    public override void OnTrigger(Character? sender)
    {
        base.OnTrigger(sender);
        senders.Enqueue(sender!);
    }

    protected override void Execute()
    {
        Character? sender = senders.Count > 0 ? senders.Dequeue() : null;
        // An empty queue gives a null sender. A sender whose physics body has been removed is also
        // passed on as null.
        Scene.ExecuteTrigger(Hash(Trigger), sender is { Body.Body.IsRemoved: true } ? null : sender);
    }

    // the queued senders carry into a save
    protected override object? SaveTag() => new List<Character>(senders);

    protected override void LoadTag(object? tag)
    {
        senders.Clear();
        foreach (Character queued in tag as List<Character> ?? [])
        {
            senders.Enqueue(queued);
        }
    }
}
