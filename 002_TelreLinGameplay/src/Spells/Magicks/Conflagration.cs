/*
 * Casts the conflagration magick by adding a ConflagrationSweep entity to the caster's entity
 * manager, placed at the caster's position and facing, then raising its sound and world-effect
 * cues at the sweep's position. When the caster has no manager or the manager is full, it adds
 * nothing and returns false.
 */
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <inheritdoc cref="ConflagrationSweep"/>
public sealed class Conflagration : Magick
{
    /// <summary>The burning wind's sound bank.</summary>
    public const string CastSound = "magick_conflagration";

    /// <inheritdoc />
    public Conflagration() : base(MagickType.Conflagration, "cast_magick_sweep")
    {
    }

    /// <inheritdoc />
    public override bool Execute(Character caster)
    {
        var manager = caster.Manager;
        // No sweep when there is no world or it already holds 512 entities.
        if (manager is null || manager.Entities.Count >= EntityManager.Capacity)
        {
            return false;
        }

        var sweep = new ConflagrationSweep(caster, caster.Position, caster.Body.Facing);
        manager.Add(sweep);
        manager.RaiseCue(sweep, new SoundCue(CastSound, SoundBank.Spells, sweep.Position, Vector3.UnitX));
        // Both cues use the same CastSound name, once as the sound-bank entry and once as the
        // effect name.
        manager.RaiseCue(sweep, new WorldEffectCue(CastSound, sweep.Position, caster.Body.Facing));
        return true;
    }
}
