using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.MeteorS</c> ("cast_magick_global"): outdoors only, a storm of meteors around the
/// caster (see <see cref="MeteorShowerEffect"/>).
/// </summary>
public sealed class MeteorShower : Magick
{
    public MeteorShower() : base(MagickType.MeteorS, "cast_magick_global") {}

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } manager || manager.Indoors) return Magick.Fail(caster);

        // Only one storm at a time: a running one starts its time over.
        if (manager.Entities.OfType<MeteorShowerEffect>().FirstOrDefault(s => !s.IsDead && ReferenceEquals(s.Caster.Manager, manager)) is { } storm)
        {
            storm.Restart();

            return true;
        }

        if (manager.Entities.Count >= EntityManager.Capacity) return false;

        manager.Add(new MeteorShowerEffect(caster));

        return true;
    }
}

/// <summary>
/// The storm itself: every 0.4-0.8 seconds it drops one or two meteors at random points within
/// <see cref="Spread"/> of the caster, <see cref="Height"/> above him, falling at
/// <see cref="FallVelocity"/>, until its time runs out or the caster is gone.
/// </summary>
public sealed class MeteorShowerEffect : Entity, IMagickEffect
{
    public const float Lifetime = 17.5f;

    // The spread and the starting height.
    public const float Spread = 20f;
    public const float Height = 146f;

    public const float Splash = 4f;

    public const string FallSound = "magick_meteor_preblast";

    private float spawnTimer;
    private float ttl = Lifetime;

    internal MeteorShowerEffect(Character caster) => Caster = caster;

    public Character Caster { get; }

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => Caster;

    // The centre follows the caster.
    public override Vector3 Position => Caster.Position;
    public override float Radius => Spread;

    public override bool IsDead => ttl <= 0f;
    public override bool IsRemovable => IsDead;

    // A new cast starts the time over.
    internal void Restart() => ttl = Lifetime;

    public void End() => ttl = 0f;

    public override void Update(float dt)
    {
        // The time drops to zero at once when the caster has left his manager.
        ttl = Caster.Manager is null ? 0f : ttl - dt;

        // A new volley every 0.4-0.8 seconds.
        spawnTimer -= dt;

        // The spawn timer starts at zero, so the first volley falls on the first update.
        if (IsDead || spawnTimer > 0f) return;

        // Adding keeps any overshoot; the wait lies in [0.4, 0.8) for a random value in [0, 1).
        spawnTimer += 0.4f + (float)Caster.NextRandom() * 0.4f;

        // One or two meteors for a random value in [0, 1).
        var count = (int)(Caster.NextRandom() * 2d) + 1;

        for (var i = 0; i < count; i++)
        {
            // Uniform over the circle: sqrt for the radius.
            var radius = MathF.Sqrt((float)Caster.NextRandom()) * Spread;
            // A random value of 0.25 gives radius 10, half of Spread.
            var angle = (float)Caster.NextRandom() * MathF.PI * 2f;

            // At 20 units per second downward, 146 up is about 7.3 seconds of fall if nothing else
            // acts.
            var spawn = Caster.Position + new Vector3(MathF.Cos(angle) * radius, Height, MathF.Sin(angle) * radius);

            var launched = SpellMissiles.Launch(Caster, Meteor, spawn, FallVelocity, Splash, 1);

            if (launched is not null)
            {
                // The fall sound plays only for meteors that actually launched.
                Manager?.RaiseCue(launched, new SoundCue(FallSound, SoundBank.Spells, spawn, Vector3.UnitX));
            }
        }
    }

    public static readonly Spell Meteor = new(5f, 0f, 0f, 5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

    // The meteors' fall.
    public static readonly Vector3 FallVelocity = new(0.01f, -20f, -0.01f);
}
