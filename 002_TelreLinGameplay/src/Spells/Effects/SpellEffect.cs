using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Effects;

/// The running effect of a cast: started for one cast type, and stopped when it is no
/// longer active, its caster dies or a player lets go of the cast.
public abstract class SpellEffect
{
    /// Files already playing — kept until the spell stops, to stop them then.
    IReadOnlyList<string> sounds = [];

    public Spell Spell { get; private set; }

    public CastType CastType { get; private set; }

    public bool FromStaff { get; protected set; }

    public bool IsActive { get; protected set; }

    internal void Start(Character caster, Gameplay.Spells.Spell spell, CastType cast, bool fromStaff)
    {
        Spell = spell; CastType = cast; FromStaff = fromStaff; IsActive = true;
        (MinTime, MaxTime) = CastRules.EffectLifetime(cast);

        switch (cast)
        {
            case CastType.Force: Force(caster); break;
            case CastType.Area: Area(caster); break;
            case CastType.Self: Self(caster); break;
            case CastType.Weapon: Weapon(caster); break;
            // Only these four cast types have an effect; any other throws.
            default: throw new ArgumentOutOfRangeException(nameof(cast), cast, "no effect for this cast");
        }
    }

    /// Starts every file named for this spell, following the caster, and remembers them so
    /// <see cref="Stop"/> can stop them again, unless they are to play out.
    protected void PlaySounds(Character caster, SpellType type, CastType cast, bool playOut = false)
    {
        // Stops the files started by an earlier call first; otherwise they would fall out of the
        // list and keep playing after Stop.
        StopSounds(caster);

        var plan = SpellSounds.For(Spell, type, cast);
        foreach (var (file, gain) in plan)
        {
            caster.RaiseCue(new SoundCue(file, SoundBank.Spells, caster.Position, caster.Body.Facing, gain)
            {
                Follow = true
            });
        }

        // Files that play out are not remembered, so Stop never cuts them off.
        sounds = playOut ? [] : [.. plan.Select(p => p.Item1)];
    }

    void StopSounds(Character caster)
    {
        foreach (var file in sounds)
        {
            caster.RaiseCue(new SoundStopCue(file));
        }
        sounds = [];
    }

    /// A continuous effect ends when a player lets go of the cast, once
    /// <see cref="MinTime"/> has run out.
    protected virtual bool IsContinuous
    {
        get
        {
            return true;
        }
    }

    protected virtual void Force(Character caster)
    {
    }

    protected virtual void Area(Character caster)
    {
    }

    protected virtual void Self(Character caster)
    {
    }

    protected virtual void Weapon(Character caster)
    {
    }

    /// Seconds left of the effect's shortest lifetime.
    protected float MinTime { get; set; }

    /// Seconds left of the effect's longest lifetime.
    protected float MaxTime { get; set; }

    /// Counts the lifetime down; returns false once the effect has stopped.
    internal virtual bool Update(Character caster, float dt, out float turn)
    {
        turn = 0.75f;
        MinTime -= dt; MaxTime -= dt;

        var player = caster.IsPlayer;
        // Only a player can end a continuous effect by letting go of the held cast, and only once
        // MinTime has run out. A non-player's effect never ends here.
        if ((IsActive && IsContinuous && MinTime <= 0f) && player && caster.HeldCast == CastType.None)
        {
            Stop(caster);
            return false;
        }

        // This check ignores MinTime. A player whose cast type drops to None ends a continuous
        // effect at once.
        if (!IsActive || caster.IsDead || (player && caster.CastType == CastType.None && IsContinuous))
        {
            Stop(caster);
            return false;
        }

        return true;
    }

    internal void Stop(Character caster)
    {
        // Stop runs only once: sounds are stopped and End is called on the first call only.
        if (IsActive)
        {
            IsActive = false;
            StopSounds(caster);
            End(caster);
        }
    }

    protected virtual void End(Character caster)
    {
    }

    internal virtual void AnimationEnded(Character caster)
    {
    }
}
