using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Summon undead — four metres ahead the ground boils for about eight seconds and a
/// zombie rises from it every two.
/// </summary>
public sealed class SummonUndead() : Magick(MagickType.SUndead, "cast_magick_direct")
{
    public const float Ahead = 4f;
    public const string Cry = "magick_raise_dead";

    public override bool Execute(Character caster)
    {
        // With no manager the cast fails. At the entity cap it counts as cast but does nothing.
        if (caster.Manager is not { } manager) return false;
        if (manager.Entities.Count >= EntityManager.Capacity) return true;

        // The ground search starts at the walkable point and goes down at most 3 m.
        Vector3 feet = Summoning.Floor(caster.World,
            manager.Walkable(caster.Position + caster.Body.Facing * Ahead), 0f, 3f);

        manager.Add(new UndeadRising(caster, feet));
        Sound(caster, Cry);
        return true;
    }
}
