/*
 * Changes the OwnFactions flags of one named character, or of every character of a given type in
 * an area. Add ORs the Faction flags in, Remove clears them, and any other action replaces the
 * whole set.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System;
using System.Linq;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Sets, adds to or removes from the targeted characters' own factions.
/// </summary>
public sealed class SetFactionAction : ScriptAction
{
    public Factions Faction { get; set; }

    public OperationAction Action { get; set; }

    public string Id { get; set; } = "";

    public string Area { get; set; } = "";

    public string Type { get; set; } = "";

    public override void Replay() => Execute();

    protected override void Execute()
    {
        if (Id.Length > 0)
        {
            // If the named lookup finds nothing, the action ends without falling back to the area.
            if (ScriptTargets.Named(Scene, Id) is { } named)
            {
                Change(named);
            }
            return;
        }

        // The area lookup is given Factions.None as its faction filter, unlike the other targeting
        // actions, which pass a configurable Factions value.
        foreach (Character character in ScriptTargets.InArea(Scene, Area, Type, Factions.None))
        {
            Change(character);
        }
    }

    /// <summary>
    /// With OwnFactions A|B and Faction B: Add leaves A|B, Remove gives A, and any other action
    /// gives B.
    /// </summary>
    private void Change(Character character) => character.OwnFactions = Action switch
    {
        OperationAction.Add => character.OwnFactions | Faction,
        OperationAction.Remove => character.OwnFactions & ~Faction,
        _ => Faction
    };
}
