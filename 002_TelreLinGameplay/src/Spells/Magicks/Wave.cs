using System;
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A line of <see cref="RockPillar"/>s running ahead of the caster, each one raising the next a beat after
/// it, from wherever the floor is ahead of it.</summary>
public sealed class Wave : Magick
{
    /// <summary>The distance between one pillar and the next.</summary>
    public const float Step = 1.5F;

    public const float Spacing = 2.5F;

    public const float Range   = 15F;

    public Wave() : base(MagickType.Wave, "cast_magick_sweep") { }

    public override bool Execute(Character caster)
    {
        EntityManager? manager = caster.Manager;

        if (manager is null || caster.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity)
        {
            // Returns true even when nothing is raised, so the cast is spent either way.
            return true;
        }

        Vector3 facing = caster.Body.Facing;
        // Probes from the front edge of the caster, two units up.
        Vector3 feet   = caster.Position + facing * caster.Radius + Vector3.UnitY * 2;

        if (ShieldChain.Ground(caster.World, feet, 4F) is not { } first)
        {
            return true;
        }

        // The first pillar stands two steps (3 units) past the ground found. The single set is
        // shared down the whole chain, so each creature is tossed once per wave.
        RockPillar.Raise(manager, caster.World, caster, first + facing * (Step * 2),
                         facing, new HashSet<Entity>(ReferenceEqualityComparer.Instance),
                         new ChainStep(facing * Step, Quaternion.Identity, Range, Spacing));

        return true;
    }
}
