using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Alter the flow of time: the level's clock slows to half speed for
/// 15 seconds (see <see cref="EntityManager.TimeMultiplier"/>). Fails while
/// another one is still running.
/// </summary>
public sealed class TimeWarp : Magick
{
    public const string WarpSound = "magick_timewarp";

    public TimeWarp() : base(MagickType.TimeWarp, "cast_magick_self") { }

    public override bool Execute(Character caster)
    {
        var level = caster.Manager;
        // Fails outright at the 512-entity cap or while another warp is still live.
        if (level is null || level.Entities.Count >= EntityManager.Capacity ||
            level.Entities.OfType<TimeWarpEffect>().Any(w => !w.IsDead)) return false;

        level.Add(new TimeWarpEffect(caster));
        caster.RaiseCue(new SoundCue(WarpSound, SoundBank.Spells, caster.Position, caster.Body.Facing));
        return true;
    }
}

/// <summary>
/// The lasting half-speed clock, released by its 15-second timespan or by
/// <see cref="End"/>.
///
/// The rate drifts toward half rather than being slammed there, and drifts back
/// at the timespan's end rather than snapping.
/// </summary>
public sealed class TimeWarpEffect : Entity, IMagickEffect
{
    public const float Duration = 15;
    public const float Slow = 0.5f;
    public const float Fade = 1;

    private EntityManager? level;
    /// <summary>
    /// Counted in unscaled seconds; see Update.
    /// </summary>
    private float ttl = Duration;

    internal TimeWarpEffect(Character caster) => Caster = caster;

    public Character Caster { get; }
    /// <summary>The caster, who slowed the clock.</summary>
    public Character Owner => Caster;
    public override Vector3 Position => Caster.Position;
    public override float Radius => 0;
    public override bool IsDead => ttl <= 0;
    public override bool IsRemovable => IsDead;

    /// <summary>End it now (Dispel).</summary>
    public void End() => ttl = 0;

    public override void Update(float dt)
    {
        if (Manager is not { } level) return;
        if (IsDead)
        {
            // While dead but not yet removed, keep forcing the normal clock.
            level.TimeMultiplier = 1;
            return;
        }

        // The timer runs in unscaled time.
        float wanted = ttl <= Fade ? 1 : Slow;
        // Dividing by the level's current scale recovers real time: dt 0.05 at multiplier 0.5 and
        // modifier 1 gives 0.1.
        ttl -= dt / (level.TimeMultiplier * level.TimeModifier);
        // Moves a fraction of the gap each real second: from 1 toward 0.5 with a 0.1 step, 1 - 0.5
        // * 0.1 = 0.95. The 0.01 floor keeps the next division finite.
        level.TimeMultiplier = Math.Clamp(level.TimeMultiplier + (wanted - level.TimeMultiplier) * dt / (level.TimeMultiplier * level.TimeModifier), 0.01f, 1);
        if (IsDead) level.TimeMultiplier = 1;
    }

    protected internal override void OnAdded() => level = Manager;
    protected internal override void OnRemoved()
    {
        // Restores the clock however the effect leaves the level.
        if (level is not null) level.TimeMultiplier = 1;
    }
}
