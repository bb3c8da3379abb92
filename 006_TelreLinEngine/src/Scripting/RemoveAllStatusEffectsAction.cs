/*
 * Strips status effects from every character in the world, regardless of area, faction or ID, and
 * does the same again on replay.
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
using System.Linq;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Clears the status effects of every character in the world.
/// </summary>
public sealed class RemoveAllStatusEffectsAction : ScriptAction
{
    public override void Replay() => Execute();

    protected override void Execute()
    {
        // Taking a ToList snapshot means the loop walks a fixed list even if removing effects
        // changes the world's entity collection.
        foreach (Character character in Scene.World.Entities.Entities.OfType<Character>().ToList())
        {
            character.RemoveStatusEffects();
        }
    }
}
