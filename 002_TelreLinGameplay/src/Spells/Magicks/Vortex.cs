using System;
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>Casts a <see cref="VortexHole"/> ten paces ahead.</summary>
public sealed class Vortex : Magick
{
    /// <summary>How far ahead it is cast.</summary>
    public const float Ahead = 10F;

    public Vortex() : base(MagickType.Vortex, "cast_magick_global") { }

    public override bool Execute(Character caster)
    {
        EntityManager? manager = caster.Manager;

        // Refuses the cast at 512 entities, returning false so the cast fails.
        if (manager is null || manager.Entities.Count >= EntityManager.Capacity)
        {
            return false;
        }

        manager.Add(new VortexHole(caster, caster.Position + caster.Body.Facing * Ahead));

        return true;
    }
}

/// <summary>A hole in space pulling everything toward it and swallowing what comes close, until its mass wanes away.</summary>
public sealed class VortexHole : Entity
{
    /// <summary>The mass it starts at.</summary>
    public const float StartMass = 0.25F;

    /// <summary>The radius one unit of mass is worth.</summary>
    public const float Reach = 10F;

    /// <summary>How close something has to come — in world units, on top of its own radius — to be swallowed.</summary>
    public const float Core = 0.5F;

    /// <summary>The pull at the centre of its range, falling to nothing at the edge.</summary>
    public const float Pull = 15F;

    /// <summary>Target mass lost a second.</summary>
    public const float Wane = 0.05F;

    /// <summary>The exponential step toward the target mass a second: keeps it growing fast at first and arriving slowly.</summary>
    public const float Ease = 0.1F;

    /// <summary>What the grown mass is after each thing swallowed — applied once per individual swallow, so a thing able to be hit twice counts once.</summary>
    public const float Growth = 0.75F;

    public const string Sound     = "magick_vortex";
    public const string Effect    = "magick_vortex";

    public override float Danger => mass * 20F;

    private readonly HashSet<Entity> swallowed = new(ReferenceEqualityComparer.Instance);
    private readonly Vector3 centre;

    private float mass = StartMass;
    private float target = StartMass;

    internal VortexHole(Character owner, Vector3 centre)
    {
        Owner = owner;
        this.centre = centre;
    }

    public Character Owner { get; }

    public float Mass => mass;

    public override Vector3 Position => centre;

    public override float Radius => mass * Reach;

    /// <summary>Has collapsed.</summary>
    public override bool IsDead => mass < float.Epsilon;

    public override bool IsRemovable => IsDead;

    public void Kill()
    {
        mass   = 0;
        target = 0;
    }

    protected internal override void OnAdded()
    {
        Manager?.RaiseCue(this, new SoundCue(Sound, SoundBank.Spells, centre, Vector3.UnitX));
        Manager?.RaiseCue(this, new WorldEffectCue(Effect, centre, Vector3.UnitY));
    }

    public override void Update(float dt)
    {
        // Eases toward the target independently of the frame rate.
        mass = target + (mass - target) * MathF.Pow(Ease, dt);

        // Clamped at zero so IsDead holds from here on. While this returns early, target no longer
        // wanes.
        if (mass < 1e-6F || Manager is not { } manager)
        {
            mass = MathF.Max(0, mass);

            return;
        }

        // Range grows with mass: 2.5 units at the starting mass of 0.25.
        float reach = mass * Reach;

        foreach (Entity entity in manager.Query(centre, reach, true, false))
        {
            if (entity is VortexHole || entity.IsDead)
            {
                continue;
            }

            if (entity is Character { IsEthereal: true })
            {
                continue;
            }

            if (Vector3.Distance(entity.Position, centre) < Core + entity.Radius)
            {
                Swallow(entity);

                // The set makes growth count once per thing, even though Swallow runs every frame
                // it stays in the core.
                if (swallowed.Add(entity))
                {
                    // Target only approaches 1. For example, a target of 0.25 after swallowing a
                    // missile (mass 4) becomes 1 − 0.75 × 0.75⁴ ≈ 0.763.
                    target = 1F - ((1F - target) * MathF.Pow(Growth, BodyMass(entity)));
                }
            }
            else
            {
                float distance = Vector3.Distance(centre, entity.Position);
                // Linear falloff from 15 at the centre to 0 at the edge. At distance 1.25 with
                // reach 2.5 the pull is 7.5.
                float power    = Pull * (1F - (distance / reach));

                // A zero distance would make the normalised direction NaN.
                if (distance <= 1e-6F || power <= 0)
                {
                    continue;
                }

                Vector3 force = (Vector3.Normalize(centre - entity.Position) * power);

                if (entity is Character character)
                {
                    // continuous, not an impulse: applied every frame for as long as the thing stays in reach.
                    character.Body.AddExtraForce(force);
                }
                else if (entity is Missile missile)
                {
                    if (missile.Body.IsRemoved)
                    {
                        continue;
                    }

                    // Added to velocity every frame without scaling by dt.
                    missile.Body.Velocity += force;
                }
                else if (entity is WorldItem { Body.IsRemoved: false } item)
                {
                    item.Body.Velocity += force;
                }
            }
        }

        // With nothing swallowed, a target of 0.25 reaches zero after 5 seconds and the hole
        // collapses.
        target -= dt * Wane;
    }

    /// <summary>Tears down whatever it has run into: a character overkilled where it has gibs and terminated
    /// otherwise, an item taken, a missile or spell effect killed, a mine detonated.</summary>
    private static void Swallow(Entity entity)
    {
        switch (entity)
        {
            case Character character:
                if (character.Template.HasGibs)
                {
                    character.OverKill();
                }
                else
                {
                    character.Terminate();
                }
                break;
            case Missile missile:
                missile.Kill();
                break;
            case WorldItem item:
                item.Take();
                break;
            case Spells.Effects.Barrier barrier:
                barrier.Kill();
                break;
            case Spells.Effects.SpellShield shield:
                shield.Kill();
                break;
            case Spells.Effects.SpellMine mine:
                mine.Detonate();
                break;
            case GreaseField grease:
                grease.Kill();
                break;
        }
    }

    private static float BodyMass(Entity entity) => entity switch
    {
        Character character   => character.Body.Body.Mass,
        Missile               => 4F,
        WorldItem             => 50F,
        _                     => 1F,
    };
}
