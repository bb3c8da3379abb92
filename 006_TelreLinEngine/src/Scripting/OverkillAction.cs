/*
 * Overkills characters chosen by unique ID or by the area, type and faction filters. An ID lookup
 * also accepts a physics prop, which is killed only if it is damageable. Any other entity, or an
 * ID with no match, does nothing.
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
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Overkills the targets — characters by <see cref="Gameplay.Characters.Character.OverKill"/>, a damageable prop by ID by <see cref="Gameplay.Props.PhysicsProp.Kill"/>.
/// </summary>
public sealed class OverkillAction : ScriptAction
{
    public Factions Factions { get; set; }

    public string Id { get; set; } = "";

    public string Type { get; set; } = "";

    public string Area { get; set; } = "";

    public override void Replay() => Execute();

    protected override void Execute()
    {
        // A set Id wins over the area filters, which are then not consulted at all.
        if (Id.Length > 0)
        {
            switch (Scene.World.Entities.FindByUniqueId(Hash(Id)))
            {
                case Character character:
                    character.OverKill();
                    break;
                case PhysicsProp { IsDamageable: true } prop:
                    prop.Kill();
                    break;
            }
            return;
        }

        // Area targets are characters only, so props inside the area are left untouched.
        foreach (Character character in ScriptTargets.InArea(Scene, Area, Type, Factions))
        {
            character.OverKill();
        }
    }
}
