/*
 * Raises a pillar of earth that strikes nearby grounded characters and can raise the next pillar
 * in a line. Raise clears shields at a ground point and adds the pillar to the manager, and
 * OnAdded then places a ball-shaped static mesh in the physics world, which OnRemoved takes out
 * again. Each Update counts down the pillar's life, raises the next pillar once after ChainDelay,
 * and hits eligible characters. Every pillar in one chain shares the same tossed set, so a
 * character is hit by one pillar at most.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A column of earth raised a beat after the one before it, tossing whatever it stands on — the raised wall
/// itself is a <see cref="StaticMesh"/> that blocks movement and is removed when the pillar falls.</summary>
public sealed class RockPillar : Entity
{
    public const float PillarRadius = 1.25F;
    /// <summary>How high above its footprint's centre the sphere is raised.</summary>
    public const float Lift = 0.05F;

    /// <summary>Seconds before the next pillar in the chain is raised.</summary>
    public const float ChainDelay = 0.1F;
    public const float Toss = 10F;

    /// <summary>At or above this many kilograms a creature cannot be lifted.</summary>
    public const float HeavyMass = 3000;

    public static readonly IReadOnlyList<DamageEntry> Touch =
    [
        new(AttackProperties.Damage | AttackProperties.Knockdown | AttackProperties.Pushed, Elements.Earth, 0, 1),
    ];

    /// <summary>Seconds the pillar stands.</summary>
    public const float Lifetime = 0.833F;

    private readonly PhysicsWorld world;
    private readonly Vector3 ground;
    private readonly ChainStep step;
    /// <summary>
    /// The set instance passed down the whole chain, so a character hit by any earlier pillar is
    /// skipped here.
    /// </summary>
    private readonly HashSet<Entity> tossed;
    private StaticMesh? mesh;
    private bool chained;
    private float chainTimer = ChainDelay;
    private float life = Lifetime;

    private RockPillar(PhysicsWorld world, Character owner, Vector3 ground, Vector3 facing,
                       HashSet<Entity> tossed, ChainStep received)
    {
        this.world = world;
        Owner      = owner;
        this.ground = ground;
        Facing     = facing;
        this.tossed = tossed;
        // This pillar keeps the spent step, and Chain hands it on to the next pillar.
        step        = received.Spent();
    }

    public Character Owner { get; }
    public Vector3 Facing { get; }
    public IReadOnlyCollection<Entity> Tossed => tossed;

    public override Vector3 Position => ground + Vector3.UnitY * 1.3F;
    public override float Radius => PillarRadius;
    public override bool IsDead => life <= 0;
    public override bool IsRemovable => IsDead;

    public static RockPillar Raise(EntityManager manager, PhysicsWorld world, Character owner,
                                   Vector3 ground, Vector3 facing, HashSet<Entity> tossed, ChainStep received)
    {
        // Shields within 1 unit of the footprint are cleared first. Chain also clears a wider
        // 1.875 radius before calling this.
        ShieldChain.Clear(manager, ground, 1F, null);

        var pillar = new RockPillar(world, owner, ground, facing, tossed, received);

        manager.Add(pillar);

        return pillar;
    }

    public override void Update(float dt)
    {
        life -= dt;

        // Once life runs out, the pillar does nothing more. A pillar that is not in a manager does
        // nothing either.
        if (IsDead || Manager is not { } manager)
        {
            return;
        }

        Chain(manager, dt);

        // Position sits 1.3 above ground, so site is 0.05 above it (Lift). The query there reaches
        // 2.5, and Union joins it with a 1.25 sphere at Position without duplicates.
        Vector3 site = Position - Vector3.UnitY * PillarRadius;

        foreach (Entity entity in manager
                                    .Query(site, PillarRadius * 2)
                                    .Union(manager.Query(Position, PillarRadius)).ToList())
        {
            if (entity is Character character && !character.IsEthereal && !character.IsDead &&
                character.Body.IsTouchingGround && !tossed.Contains(character))
            {
                character.Damage(Touch, Owner, Position);
                tossed.Add(character);

                // For example, an 80 kg character is pushed up at 10, while one of 3000 kg or more
                // only takes the damage.
                if (!character.IsLevitating && !character.IsImmortal && character.Body.Body.Mass < HeavyMass)
                {
                    character.Body.PushVelocity(Vector3.UnitY * Toss);
                }
            }
        }
    }

    private void Chain(EntityManager manager, float dt)
    {
        if (chained || !step.Continues)
        {
            return;
        }

        chainTimer -= dt;

        // The timer starts at 0.1. With dt 0.05 it reads 0.05 and then 0.0, which still waits, so
        // the next pillar is raised on the third update.
        if (chainTimer >= 0)
        {
            return;
        }

        // The flag is set before the capacity check, so a full manager ends the chain for good
        // rather than retrying later.
        chained = true;

        if (manager.Entities.Count >= EntityManager.Capacity)
        {
            return;
        }

        // The floor is probed 0.75 above the next offset. If no ground is found there, the chain
        // stops.
        if (ShieldChain.NextGround(manager, world, Position, ground + step.Next + Vector3.UnitY * 0.75F) is { } next)
        {
            ShieldChain.Clear(manager, next, 1.875F, null);

            Raise(manager, world, Owner, next, Facing, tossed, step);
        }
    }

    protected internal override void OnAdded()
    {
        // If the world is disposed or mid-step, no mesh is made, and the pillar then stands
        // without blocking movement.
        if (world.IsDisposed || world.IsStepping)
        {
            return;
        }

        (List<Vector3> vertices, List<MeshTriangle> triangles) = Shapes.Ball(Position, PillarRadius);

        mesh       = world.AddStaticMesh(0, vertices, triangles, 1F, false, null);
        mesh.Owner = this;
    }

    protected internal override void OnRemoved()
    {
        if (mesh is not null && !world.IsDisposed && !world.IsStepping)
        {
            world.RemoveStaticMesh(mesh);
        }

        // The mesh is cleared in every case, so a later removal never touches it twice.
        mesh = null;
    }
}
