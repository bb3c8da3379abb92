using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Tornado — a whirlwind set down four metres ahead of the caster, heading the way the
/// caster faces.
/// </summary>
public sealed class Tornado() : Magick(MagickType.Tornado, "cast_magick_direct")
{
    public const float Ahead = 4f;

    public override bool Execute(Character caster)
    {
        // With no manager or at the entity cap, the cast is spent with no whirlwind.
        if (caster.Manager is not { } manager || manager.Entities.Count >= EntityManager.Capacity)
            return true;

        // Unlike the summons, there is no downward ground search. The whirlwind sits at the
        // walkable point itself.
        var storm = new Whirlwind(caster, manager.Walkable(caster.Position + caster.Body.Facing * Ahead),
            caster.Body.Facing);
        manager.Add(storm);
        return true;
    }
}
