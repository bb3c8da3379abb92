using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// A push, the spell of an empty queue: a wave (see <see cref="PushRules"/>) rolling out from the
/// caster, a cone ahead of him (force) or a ring all around (area), that shoves away everything it
/// reaches, once. Self and weapon casts push nothing.
/// </summary>
public sealed class PushEffect : SpellEffect
{
    /// <summary>The elevation a pushed body is thrown at, 10 degrees, as a character takes a push.</summary>
    public const float Elevation = 10f * MathF.PI / 180f;

    private readonly HashSet<Entity> pushed = new(ReferenceEqualityComparer.Instance);
    private PushWave? wave;
    private float elapsed;

    /// <summary>Pushes a wave does not stop for a button let go of.</summary>
    protected override bool IsContinuous => false;

    protected override void Force(Character caster) => Begin(caster, CastType.Force);

    protected override void Area(Character caster) => Begin(caster, CastType.Area);

    private void Begin(Character caster, CastType cast)
    {
        wave = PushRules.For(cast, caster.SpellPower, caster.AdditionalPushRadius);
        elapsed = 0f;
        pushed.Clear();
        // The caster is listed from the start, so his own wave never moves him.
        pushed.Add(caster);
        PlaySounds(caster, SpellType.Push, cast, playOut: true);
    }

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Push);
        if (!IsActive) return false;

        // Self and weapon casts have no wave and end at once.
        if (wave is null)
        {
            Stop(caster);
            return false;
        }

        elapsed += dt;
        Roll(caster, wave, wave.CoveredRadius(elapsed));
        if (elapsed >= wave.Duration)
        {
            Stop(caster);
            return false;
        }

        return base.Update(caster, dt, out _);
    }

    /// <summary>Pushes whatever the wave has newly reached, within its half-angle of the facing.</summary>
    private void Roll(Character caster, PushWave wave, float reach)
    {
        if (caster.Manager is not { } manager || !(reach > 0f)) return;

        var push = new DamageEntry(AttackProperties.Pushed, Elements.None, wave.Strength, PushWave.Magnitude);
        var cosine = MathF.Cos(MathF.Min(wave.HalfAngle, MathF.PI));
        // Entities behind a shield are out of the wave's reach.
        foreach (var entity in manager.Query(caster.Position, reach, true, false))
        {
            if (pushed.Contains(entity)) continue;

            // Judged by bearing alone; a body right at the caster is inside.
            var toward = (entity.Position - caster.Position) with { Y = 0f };
            if (toward.LengthSquared() > 1e-12f && Vector3.Dot(Vector3.Normalize(toward), caster.Body.Facing) < cosine)
                continue;

            pushed.Add(entity);
            // A character takes the push as a hit; anything else that moves is thrown.
            if (entity is Character)
                entity.Damage(push, caster, caster.Position);
            else
                entity.Impulse(caster.Position, Elevation, wave.Strength, PushWave.Magnitude);
        }
    }

    protected override void End(Character caster)
    {
        wave = null;
        pushed.Clear();
    }
}
