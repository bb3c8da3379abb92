/*
 * Cancels pending delayed actions on the scene's triggers, choosing which ones by testing a name
 * or keyword against each trigger in turn.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Cancels the pending delayed actions of a trigger.
/// </summary>
public sealed class ClearDelayedActionsAction : ScriptAction
{
    /// <summary>A trigger name, or "all"/"allbutthis".</summary>
    public string Trigger { get; set; } = "";

    protected override void Execute()
    {
        string which = Trigger;
        foreach (ScriptTrigger trigger in Scene.Triggers)
        {
            // An empty name or "all" matches every trigger. "allbutthis" skips only the trigger
            // that owns this action, compared by reference. Any other text matches triggers whose
            // Key equals its hash.
            if (which is "" or "all" || (which == "allbutthis" && !ReferenceEquals(trigger, Parent)) || trigger.Key == Hash(which))
            {
                trigger.ClearDelayedActions();
            }
        }
    }
}
