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
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Kills every targeted character, or a single entity by ID; an explicit script kill overrides
/// a character's unkillable flag.
/// </summary>
public sealed class KillAction : ScriptAction
{
    /// <summary>The factions the area targets are filtered by.</summary>
    public Factions Factions { get; set; }

    public string Id { get; set; } = "";

    public string Type { get; set; } = "";

    public string Area { get; set; } = "";

    public override void Replay() => Execute();

    protected override void Execute()
    {
        // A non-empty Id wins over Area, Type and Factions, and then only that one entity is
        // considered.
        if (Id.Length > 0)
        {
            Kill(Scene.World.Entities.FindByUniqueId(Hash(Id)));
            return;
        }

        // Area targets are characters only, so props, dispensers and eggs can be killed only by
        // Id.
        foreach (Character character in ScriptTargets.InArea(Scene, Area, Type, Factions))
        {
            Kill(character);
        }
    }

    /// <summary>
    /// Only the four listed kinds react. Null or any other entity matches no case and is ignored.
    /// </summary>
    internal static void Kill(Entity? entity)
    {
        switch (entity)
        {
            case Character character:
                // explicit kill: bypasses the unkillable flag
                character.CannotDieWithoutExplicitKill = false;
                // The flag is cleared before this call and is not restored afterwards.
                character.Kill();
                break;
            case PhysicsProp prop: prop.Kill(); break;
            case Dispenser dispenser: dispenser.Kill(); break;
            case ElementalEgg egg: egg.Kill(); break;
        }
    }
}
