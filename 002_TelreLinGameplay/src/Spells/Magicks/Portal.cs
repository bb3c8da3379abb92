using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// The portal magick: gates ahead of the caster, linked in pairs. Anything entering one emerges
/// at the other — characters and missiles alike. With two already up, the oldest is dropped to
/// make room for the new one.
/// </summary>
public sealed class Portal : Magick
{
    /// <summary>How far ahead of the caster the gate appears, in metres.</summary>
    public const float Ahead = 2;

    /// <summary>Height above the ground the gate is lifted by.</summary>
    public const float Lift = 1.5f;

    public const float Reach = 5;

    public Portal()
        : base(MagickType.Portal, "cast_area_fireworks")
    {
    }

    /// <summary>It appears out in front of the caster, on the ground, or on a navmesh.</summary>
    public override bool Execute(Character caster)
    {
        EntityManager? manager = caster.Manager;
        // Refused once the level holds 512 entities.
        if (manager is null || manager.Entities.Count >= EntityManager.Capacity)
        {
            return Fail(caster);
        }

        Vector3? spot = Spot(manager, caster, caster.Position + caster.Body.Facing * Ahead);
        if (!spot.HasValue)
        {
            return Fail(caster);
        }

        IReadOnlyList<PortalGate> existing = PortalGate.Of(manager);
        // A new link is made only when no gate is live; otherwise the new gate joins the oldest
        // gate's link, and the order keeps counting upward.
        PortalLink link = existing.Count > 0 ? existing[0].Link : new PortalLink();

        // The second gate takes the other colour; a third replaces the oldest and takes its colour.
        PortalColour colour = existing.Count switch
        {
            0 => PortalColour.Orange,
            1 => existing[0].Colour is PortalColour.Orange ? PortalColour.Blue : PortalColour.Orange,
            _ => existing[0].Colour,
        };
        if (existing.Count > 1)
        {
            // Only the oldest is dropped. With exactly two up, the survivor and the new gate
            // become the pair.
            existing[0].Kill();
        }

        manager.Add(new PortalGate(link, colour, spot.Value));
        return true;
    }

    /// <summary>
    /// The spot the gate goes at: the ground under the nav mesh point nearest to
    /// <paramref name="at"/>, if there is a nav mesh, or under <paramref name="at"/> itself.
    /// With a nav mesh but no ground, the mesh point itself.
    /// </summary>
    private static Vector3? Spot(EntityManager manager, Character caster, Vector3 at)
    {
        if (manager.NavMesh is { } navigation)
        {
            (Vector3 spot, NavRef cell, float apart)? nearest = navigation.Nearest(at, NavMovement.Water | NavMovement.Dynamic);
            // A nav mesh with no point found, or one farther than 25 away, refuses the cast
            // outright.
            if (nearest is not { } found || found.apart > 25)
            {
                return null;
            }

            at = found.spot;
        }

        // Probes 2 m above and below; the gate sits 1.5 above the hit.
        SegmentHit? ground = caster.World.CastSegment(
            at + Vector3.UnitY * 2,
            at - Vector3.UnitY * 2);
        if (ground is null)
        {
            return manager.NavMesh is not null ? at : null;
        }

        return ground.Value.Position + Vector3.UnitY * Lift;
    }
}

/// <summary>
/// What a pair of gates shares: whether they are connected, and what has just passed between
/// them, which is left alone for a moment.
/// </summary>
public sealed class PortalLink
{
    /// <summary>How far apart the two gates may be and still be connected.</summary>
    public const float MaxDistance = 30;

    /// <summary>How long anything that has passed between the gates is left alone.</summary>
    public const float Ignored = .1f;

    private readonly Dictionary<Entity, float> ignored = new();

    private long order;

    /// <summary>The order the gates were cast in.</summary>
    internal long Next() => ++this.order;

    /// <summary>Whether the gates are connected.</summary>
    public bool Connected { get; private set; }

    /// <summary>
    /// Records that something passed between the two gates, and starts leaving it alone.
    /// </summary>
    /// <returns>Whether it may be sent: false if it is already being left alone.</returns>
    internal bool Touch(Entity entity)
    {
        bool free = !this.ignored.ContainsKey(entity);
        this.ignored[entity] = Ignored;
        return free;
    }

    /// <summary>Counts down what is being left alone, and checks the connection.</summary>
    internal void Tick(IReadOnlyList<PortalGate> gates, float dt)
    {
        // A copy is iterated so entries can be removed or rewritten inside the loop.
        foreach ((Entity entity, float left) in this.ignored.ToList())
        {
            if (left - dt <= 0)
            {
                this.ignored.Remove(entity);
            }
            else
            {
                this.ignored[entity] = left - dt;
            }
        }

        // Connected only with exactly two gates within 30 m, compared squared against 900.
        this.Connect(gates);
    }

    /// <summary>There have to be exactly two of them, and close together.</summary>
    internal bool Connect(IReadOnlyList<PortalGate> gates)
        => this.Connected = gates.Count == 2
                            && Vector3.DistanceSquared(gates[0].Position, gates[1].Position) <= MaxDistance * MaxDistance;

}

/// <summary>
/// One gate of a portal pair. Anything passing through it, while the pair is connected, goes to
/// the other.
/// </summary>
public sealed class PortalGate : Entity
{
    /// <summary>The radius the interaction is measured by, from the centre of the gate.</summary>
    public const float GateRadius = .5f;

    /// <summary>Half the height of the segment the interaction is measured against.</summary>
    public const float HalfHeight = 1;

    /// <summary>How much of the offset from the entering gate is kept when coming out of the other.</summary>
    public const float Offset = .8f;

    /// <summary>The effect a blue gate renders as.</summary>
    public const string BlueEffect = "magick_portal_blue";

    /// <summary>See <see cref="BlueEffect"/>.</summary>
    public const string OrangeEffect = "magick_portal_orange";

    /// <summary>The sound played when a gate appears.</summary>
    public const string SpawnSound = "magick_teleportb";

    /// <summary>The sound played when something passes through.</summary>
    public const string TeleportSound = "magick_teleporta";

    private readonly Vector3 position;
    private bool dead;

    /// <summary>Whether the effect is on, so it is only switched when that changes.</summary>
    private bool shown;

    /// <summary>Captured off the manager when it is added, so the effect can still be ended on removal.</summary>
    private EntityManager? level;

    internal PortalGate(PortalLink link, PortalColour colour, Vector3 position)
    {
        this.Link = link;
        this.Colour = colour;
        this.position = position;
        this.Order = link.Next();
    }

    /// <summary>What both gates of a pair are tied with.</summary>
    public PortalLink Link { get; }

    /// <summary>Which of the two colours this gate is.</summary>
    public PortalColour Colour { get; }

    /// <summary>When this gate was cast, relative to the other gates of its link.</summary>
    public long Order { get; }

    public override Vector3 Position => this.position;

    public override float Radius => 1.5f;

    public override bool IsDead => this.dead;

    public override bool IsRemovable => this.dead;

    /// <summary>Every live gate, oldest first.</summary>
    public static IReadOnlyList<PortalGate> Of(EntityManager manager)
        => manager.Entities.OfType<PortalGate>().Where(static gate => !gate.IsDead).OrderBy(static gate => gate.Order).ToList();

    /// <summary>Takes the gate away for good.</summary>
    public void Kill() => this.dead = true;

    protected internal override void OnAdded()
    {
        // Kept because Manager may be gone by the time OnRemoved runs, and the effect still has to
        // be ended then.
        this.level = this.Manager;
        this.level?.RaiseCue(this,
            new SoundCue(SpawnSound, SoundBank.Spells, this.position, -Vector3.UnitZ));
    }

    protected internal override void OnRemoved() => this.Show(false);

    public override void Update(float dt)
    {
        if (this.dead || this.Manager is not { } manager)
        {
            return;
        }

        IReadOnlyList<PortalGate> pair = Of(manager);
        // Both gates share one link. Only the newest ticks it, so the ignore countdown runs once
        // per frame; the older gate only refreshes the connection.
        if (ReferenceEquals(pair[^1], this))
        {
            this.Link.Tick(pair, dt);
        }
        else
        {
            this.Link.Connect(pair);
        }

        this.Show(this.Link.Connected);
        // Connection needs exactly two gates, so the other one is always found here.
        if (!this.Link.Connected || pair.FirstOrDefault(gate => !ReferenceEquals(gate, this)) is not { } other)
        {
            return;
        }

        foreach (Entity entity in manager.Query(this.position, this.Radius + 2)
                     .Where(this.Touches).ToList())
        {
            // Touch restarts the 0.1 s wait even when it refuses, so an entity lingering in a gate
            // is held until it has been clear for that long. The arrival point keeps 80% of the
            // offset, often inside the other gate's reach, and this record stops it being sent
            // straight back.
            if (this.Link.Touch(entity))
            {
                this.Send(manager, entity, other);
            }
        }
    }

    /// <summary>
    /// Moves a character or a live missile to the other gate, keeping its offset from this one
    /// scaled by <see cref="Offset"/>. A character is left where it is while its world is stepping.
    /// </summary>
    private void Send(EntityManager manager, Entity entity, PortalGate other)
    {
        // An entity 1 m east of this gate arrives 0.8 m east of the other.
        Vector3 target = other.position + (entity.Position - this.position) * Offset;
        switch (entity)
        {
            // A character whose physics world is stepping is not moved, but its Touch is already
            // recorded, so it waits out the ignore time before it can go again.
            case Character { World.IsStepping: false } character:
                character.Body.Body.Position = target;
                break;

            case Missile { IsDead: false } missile:
                missile.Body.Position = target;
                break;

            // Anything else goes nowhere and plays no sound.
            default:
                return;
        }

        manager.RaiseCue(this,
            new SoundCue(TeleportSound, SoundBank.Spells, this.position,
                         -Vector3.UnitZ));
    }

    /// <summary>Whether a live character or missile touches the vertical segment through the gate.</summary>
    private bool Touches(Entity entity)
    {
        if (entity is not (Character or Missile) || entity.IsDead)
        {
            return false;
        }

        // Distance to the nearest point of a 2 m vertical segment through the centre, against the
        // summed radii. For example, 1.5 m up with radius 0.5 clamps to 1 and leaves 0.5, within
        // 1.0, so it touches.
        Vector3 at = entity.Position - this.position;
        float height = Math.Clamp(at.Y, -HalfHeight, HalfHeight);
        float across = GateRadius + entity.Radius;
        return (at - Vector3.UnitY * height).LengthSquared() <= across * across;
    }

    /// <summary>Starts or ends the gate's effect when its connection changes.</summary>
    private void Show(bool on)
    {
        // Switching only on change keeps the effect from being started twice or ended when it
        // never began.
        if (on == this.shown || this.level is null)
        {
            return;
        }

        this.shown = on;
        if (on)
        {
            this.level.RaiseCue(this,
                new ItemEffectCue(this.Colour is PortalColour.Blue ? BlueEffect : OrangeEffect, this.position,
                                  -Vector3.UnitZ, false, this));
        }
        else
        {
            this.level.RaiseCue(this, new ItemEffectEndCue(this));
        }
    }
}
