using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.Amalgameddon</c>: combines two similar characters near the caster into one
/// (see <see cref="Amalgamation"/>).
/// </summary>
public sealed class Amalgameddon : Magick
{
    public const float Range = 20f;

    public Amalgameddon() : base(MagickType.Amalgameddon, "cast_magick_global") {}

    public override bool Execute(Character caster)
    {
        var manager = caster.Manager;

        // Only one amalgamation at a time.
        if (manager is null || manager.Entities.Count >= EntityManager.Capacity || manager.Entities.OfType<Amalgamation>().Any(a => !a.IsDead))
        {
            return Magick.Fail(caster);
        }

        // The caster and dead characters can never be paired.
        var bodies = manager.Query(caster.Position, Range).OfType<Character>().Where(c => !ReferenceEquals(c, caster) && !c.IsDead).ToList();

        // The first pair with the same template id in query order is taken; a lone template makes
        // the cast fail.
        foreach (var first in bodies)
        {
            // Any similar body inside the range is the pair.
            if (bodies.FirstOrDefault(c => !ReferenceEquals(c, first) && c.Template.Id == first.Template.Id) is { } second)
            {
                manager.Add(new Amalgamation(first, second, caster));

                return true;
            }
        }

        return Magick.Fail(caster);
    }
}

/// <summary>
/// Two similar characters brought together: both are lifted with gravity off and stunned, pushed
/// apart for a moment and then smashed into each other. On contact the second is overkilled and the
/// first is healed by the hit points the second had at the top.
/// </summary>
public sealed class Amalgamation : Entity, IMagickEffect
{
    // Lifetime
    public const float Lifetime = 10f;

    // Lift per frame
    public const float Rise = 0.015f;

    // Height at which the lift ends
    public const float Top = 5f;

    // The push apart, how long it lasts, and the pull back together
    public const float Apart = 0.25f;
    public const float ApartTime = 0.2f;
    public const float Together = 0.6f;

    // The spell's stun.
    public const float StunTime = 10f;

    private readonly Character first;
    private readonly Character second;

    private Stage stage;
    private float timer;
    private float life;
    private float ttl = Lifetime;

    internal Amalgamation(Character first, Character second, Character owner)
    {
        Owner = owner;
        this.first = first;
        this.second = second;

        // Gravity goes off at once; End is the only place that restores it.
        first.Body.Body.AffectedByGravity = false;
        second.Body.Body.AffectedByGravity = false;
    }

    /// <summary>The caster who brought the two together.</summary>
    public Character Owner { get; }

    public override Vector3 Position => first.Position;
    public override float Radius => first.Radius;

    public override bool IsDead => stage == Stage.Done;
    public override bool IsRemovable => IsDead;

    public override void Update(float dt)
    {
        ttl -= dt;

        // Ends when the lifetime runs out or either character has left its manager; End then
        // restores gravity.
        if (ttl < 0f || first.Manager is null || second.Manager is null)
        {
            End();

            return;
        }

        // Gravity stays off every frame while the spell runs.
        first.Body.Body.AffectedByGravity = false;
        second.Body.Body.AffectedByGravity = false;

        switch (stage)
        {
            case Stage.Rising:

                // The lift is per frame, not scaled by dt: from height 0, reaching Top takes about
                // 334 frames.
                Move(first, Vector3.UnitY * Rise);
                Move(second, Vector3.UnitY * Rise);

                // Stunned the while, so neither of them walks out of it.
                first.Stun(StunTime);
                second.Stun(StunTime);

                // Only the first character's height ends the lift.
                if (first.Position.Y > Top)
                {
                    stage = Stage.PushingApart;
                    timer = ApartTime;
                    // Hit points are taken at the top, so damage during the push and smash doesn't
                    // lower the heal.
                    life = second.HitPoints;
                }
                break;

            case Stage.PushingApart:

                timer -= dt;

                // Apart and Together are per-frame steps, while the push time is measured with dt.
                var apart = Away() * Apart;

                Move(first, apart);
                Move(second, -apart);

                if (timer < 0f) stage = Stage.Smashing;
                break;

            case Stage.Smashing:

                var together = Away() * -Together;

                Move(first, together);
                Move(second, -together);

                // Contact means centres closer than the two radii added together.
                if (Vector3.Distance(first.Position, second.Position) < first.Radius + second.Radius)
                {
                    second.OverKill();

                    first.Heal(life);

                    // Only the first character is unstunned; the second is overkilled.
                    first.Unstun();

                    End();
                }
                break;
        }
    }

    private Vector3 Away()
    {
        var v = first.Position - second.Position;

        // Overlapping characters get UnitX, since a zero vector can't be normalised.
        return v.LengthSquared() > 1E-12f ? Vector3.Normalize(v) : Vector3.UnitX;
    }

    private static void Move(Character character, Vector3 by)
    {
        // A move is skipped while the world is disposed or stepping; that frame's step is lost.
        if (!character.World.IsDisposed && !character.World.IsStepping) character.Body.Body.Position = character.Position + by;
    }

    /// <summary>
    /// Ends the spell: both get gravity back unless they fly or levitate.
    /// </summary>
    public void End()
    {
        // A second call does nothing, so gravity is restored only once.
        if (stage == Stage.Done) return;

        stage = Stage.Done;

        foreach (var character in new[] { first, second })
        {
            if (!character.World.IsDisposed && !character.Body.Body.IsRemoved)
            {
                // Fliers and levitating characters stay without gravity.
                character.Body.Body.AffectedByGravity = !character.Template.Flies && !character.IsLevitating;
            }
        }
    }

    private enum Stage
    {
        Rising,
        PushingApart,
        Smashing,
        Done
    }
}
