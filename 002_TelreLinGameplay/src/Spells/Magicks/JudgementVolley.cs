using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// The judgement volley set off by <see cref="JudgementSpray"/>: over <see cref="Shots"/> times
/// <see cref="Interval"/> seconds the caster sprays arcane ice shards, one at a time, each homing
/// in on a random foe within <see cref="Range"/>, or flying off ahead of him within a quarter
/// turn when there is none.
/// </summary>
public sealed class JudgementVolley : Entity, IMagickEffect
{
    /// <summary>How many shards the volley holds.</summary>
    public const int Shots = 16;

    /// <summary>The seconds between two shards.</summary>
    public const float Interval = 0.1f;

    /// <summary>How far around the caster foes are picked.</summary>
    public const float Range = 20f;

    /// <summary>How fast a shard leaves.</summary>
    public const float Speed = 20f;

    /// <summary>How hard a shard steers toward its foe (see <see cref="Missile.Homing"/>).</summary>
    public const float Homing = 0.5f;

    /// <summary>How far above the caster's feet the shards leave.</summary>
    public const float Rise = 1.5f;

    /// <summary>The shards' upward tilt as they leave, so they arc over what stands close.</summary>
    public const float Lift = 0.25f;

    /// <summary>One shard: two of ice and one of arcane, as the sequence reads.</summary>
    public static readonly Spell Shard = new(ice: 2f, arcane: 1f);

    private int left = Shots;
    private float timer;

    internal JudgementVolley(Character caster) => Caster = caster;

    /// <summary>The one who cast it.</summary>
    public Character Caster { get; }

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => Caster;

    /// <summary>The volley leaves from the caster, wherever he goes.</summary>
    public override Vector3 Position => Caster.Position;

    public override float Radius => Range;

    public override bool IsDead => left <= 0;

    public override bool IsRemovable => IsDead;

    /// <summary>Ends the volley; no more shards leave.</summary>
    public void End() => left = 0;

    public override void Update(float dt)
    {
        // A caster who left the level, died, or whose world is gone ends it.
        if (IsDead || Manager is not { } manager || Caster.Manager is null || Caster.IsDead || Caster.World.IsDisposed)
        {
            End();
            return;
        }

        // The timer starts at zero, so the first shard leaves on the first update.
        timer -= dt;
        if (timer > 0f) return;
        timer += Interval;
        left--;

        var from = Caster.Position + Vector3.UnitY * Rise;
        var foe = Foe(manager);
        Vector3 way;
        if (foe is not null && (foe.Position - from).LengthSquared() > 1e-12f)
        {
            way = Vector3.Normalize(foe.Position - from);
        }
        else
        {
            // Off ahead, up to 45 degrees to either side.
            var turn = ((float)Caster.NextRandom() - 0.5f) * MathF.PI / 2f;
            way = Vector3.Transform(Caster.Body.Facing, Quaternion.CreateFromAxisAngle(Vector3.UnitY, turn));
        }

        way = Vector3.Normalize(way + Vector3.UnitY * Lift);
        if (manager.Entities.Count >= EntityManager.Capacity) return;

        var shard = new Missile(Caster.World, Caster, from, way * Speed, 0.075f + 0.075f * Shard.Earth,
            SpellMissiles.Events(Shard, 0f, 1), foe, foe is null ? 0f : Homing)
        {
            Look = SpellMissiles.Model(Shard),
            Glow = Shard.Element
        };

        // As a launched missile: if adding fails, its body leaves the world again.
        try
        {
            manager.Add(shard);
        }
        catch
        {
            Caster.World.Remove(shard.Body);
            throw;
        }

        shard.Start();
    }

    /// <summary>A random living foe of the caster within <see cref="Range"/>, or none.</summary>
    private Character? Foe(EntityManager manager)
    {
        var foes = manager.Query(Caster.Position, Range).OfType<Character>()
            .Where(c => !ReferenceEquals(c, Caster) && !c.IsDead && !c.IsEthereal && (c.Factions & Caster.Factions) == 0)
            .ToList();
        // The modulo keeps the index in range should the draw reach 1.
        return foes.Count == 0 ? null : foes[(int)(Caster.NextRandom() * foes.Count) % foes.Count];
    }
}
