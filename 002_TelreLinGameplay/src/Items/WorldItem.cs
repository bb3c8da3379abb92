using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// The bounds of an item's model, in its own model space - the corners of the box that holds it, before anything has been
/// placed.
/// </summary>
public readonly record struct ItemBounds(Vector3 Min, Vector3 Max)
{
    /// <summary>
    /// Gets the size of the box - the x, y, z extents - which the item's collision box is made from.
    /// </summary>
    public Vector3 Size => Max - Min;

    /// <summary>
    /// Gets the mid-point; the point the item's body is placed on.
    /// </summary>
    public Vector3 Centre => (Min + Max) / 2;
}

/// <summary>
/// An item lying in the world - one that was dropped, placed with no one holding it, or set down by a spell.
/// </summary>
public sealed class WorldItem : Entity
{
    /// <summary>
    /// The mass of the body an item lies in the world with.
    /// </summary>
    public const float Mass = 50;

    /// <summary>
    /// How many seconds an item that cannot be picked up lies for before it goes.
    /// </summary>
    public const float Lifetime = 15;

    // The least extent the body is given along any axis.
    private const float Thinnest = 0.01f;

    private readonly PhysicsWorld world;

    private Vector3 lastPosition;

    private bool taken;

    private float timeLeft = Lifetime;
    private Vector3? pinned;

    /// <summary>
    /// Drops an item into the world.
    /// </summary>
    public WorldItem(PhysicsWorld world, Item item, Matrix4x4 transform, Vector3 velocity = default, Vector3? from = null)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        Item = item ?? throw new ArgumentNullException(nameof(item));

        if (item.Template.Bounds is not ItemBounds bounds)
            throw new ArgumentException(item.Template.Id + " has no model to lie in the world", nameof(item));

        if (!float.IsFinite(velocity.X) || !float.IsFinite(velocity.Y) || !float.IsFinite(velocity.Z))
            throw new ArgumentOutOfRangeException(nameof(velocity), velocity, "must be finite");

        // An edge of no depth would leave the body with nothing to hold on to.

        Vector3 size = Vector3.Max(bounds.Size, new Vector3(Thinnest));

        // Half the box's diagonal, a sphere that holds the whole box: a size of (2,1,2) has a
        // diagonal of 3 and a radius of 1.5.
        Radius = size.Length() / 2;

        // Placed where the model's mid-point lies once it has been turned into place.

        lastPosition = transform.Translation + Ranged.Turn(bounds.Centre, transform);

        // A throw is seated along its own line first: where the line from its origin meets something, it is set
        // against that surface.

        if (from is { } origin
            && world.CastSegment(origin, lastPosition, null, levelOnly: false) is { } thrown)
            lastPosition = thrown.Position + thrown.Normal * ((Vector3.Dot(Vector3.Abs(thrown.Normal), size)) / 2);

        // lastPosition is already seated: on a floor with normal (0,1,0), a box of size (2,1,2)
        // sits 0.5 above the hit point, half its extent along the normal.
        Body = world.AddBody(
            new BoxShape(size),
            lastPosition,
            Mass,
            BodyOptions.None);

        Body.Friction = 1;
        // With no restitution a dropped item does not bounce off what it lands on.
        Body.Restitution = 0;
        Body.Tag = this;
        Body.Velocity = velocity;

        // Contacts decides how a touch is answered; it does not move the item itself.
        Body.Listener = new Contacts();
    }

    /// <summary>
    /// Gets the item held in the world.
    /// </summary>
    public Item Item { get; }

    /// <inheritdoc />
    protected internal override IEnumerable<PhysicsBody> Bodies => [Body];

    /// <summary>
    /// Gets or sets the trigger to fire when the item is picked up.
    /// </summary>
    public int OnPickupTrigger { get; set; }

    /// <summary>
    /// Gets or sets whether this item ignores a tractor pull.
    /// </summary>
    public bool IgnoresTractorPull { get; set; }

    /// <summary>
    /// Sets whether the item is held to where it lies, with gravity turned off for it.
    /// </summary>
    public bool IsPinned
    {
        get => pinned is not null;
        set
        {
            // The pin holds the body's place at the moment it is set; unpinning clears it and
            // turns gravity back on.
            pinned = value ? Body.Position : null;
            Body.AffectedByGravity = !value;
        }
    }

    /// <summary>
    /// Moves the item to where the transform places its model's mid-point, and stops it.
    /// </summary>
    public void MoveTo(Matrix4x4 transform)
    {
        // The constructor refused items with no bounds, so this relies on the template still
        // having them.
        Vector3 at = transform.Translation + Ranged.Turn(Item.Template.Bounds!.Value.Centre, transform);

        // Checked before anything moves, so a bad transform leaves the item where it was.
        if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z))
            throw new ArgumentOutOfRangeException(nameof(transform), transform, "must be finite");

        Body.Position = at;
        Body.Velocity = Vector3.Zero;
        // lastPosition moves too, or the wall test in Update would trace from the old place and
        // pull the item back.
        lastPosition = at;

        // A pinned item is pinned again at its new place; otherwise Update would drag it back.
        if (pinned is not null)
            pinned = at;
    }

    /// <summary>
    /// Carries the item along with a moving transform - its place, and its turn when the transform has one.
    /// </summary>
    public void Carry(Matrix4x4 delta)
    {
        if (Body.IsRemoved || world.IsDisposed)
            return;

        Vector3 at = Vector3.Transform(Body.Position, delta);

        // A non-finite result is ignored here, where MoveTo throws.
        if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z))
            return;

        Body.Position = at;
        lastPosition = at;

        if (pinned is not null)
            pinned = at;

        // A delta that cannot be decomposed carries the position only; normalising keeps repeated
        // concatenation from drifting off unit length.
        if (Matrix4x4.Decompose(delta, out _, out Quaternion turn, out _))
            Body.Orientation = Quaternion.Normalize(Quaternion.Concatenate(Body.Orientation, turn));
    }

    /// <summary>
    /// Gets the body the item lies in the world with.
    /// </summary>
    public PhysicsBody Body { get; }

    /// <summary>
    /// Gets a value indicating whether the item can be picked up.
    /// </summary>
    public bool IsPickable => Item.Template.Pickable;

    /// <inheritdoc />
    public override Vector3 Position => !Body.IsRemoved && !world.IsDisposed
        ? Body.Position
        : lastPosition;

    /// <inheritdoc />
    public override Vector3 Velocity => !Body.IsRemoved && !world.IsDisposed
        ? Body.Velocity
        : Vector3.Zero;

    /// <inheritdoc />
    public override float Radius { get; }

    /// <summary>
    /// Gets the transform the item currently holds, for the renderer to draw with - its rotation, and a translation to where
    /// the model's mid-point now is.
    /// </summary>
    public Matrix4x4 Transform
    {
        get
        {
            // Once the body is gone the item is drawn unturned at its last kept place.
            Quaternion orientation = Body.IsRemoved || world.IsDisposed ? Quaternion.Identity : Body.Orientation;
            Matrix4x4 turned = Matrix4x4.CreateFromQuaternion(orientation);

            // The model is drawn about its own mid-point, so the turn is anchored there rather than about the
            // model's own origin.

            turned.Translation = Position - Vector3.Transform(Item.Template.Bounds?.Centre ?? Vector3.Zero, orientation);
            return turned;
        }
    }

    /// <inheritdoc />
    public override bool IsDead => taken;

    /// <inheritdoc />
    public override bool IsRemovable => taken;

    /// <summary>
    /// Marks the item dead and removable; the body goes in OnRemoved.
    /// </summary>
    internal void Take() => taken = true;

    /// <inheritdoc />
    public override void Update(float dt)
    {
        // The time on an item that cannot be picked up runs down, and it goes when it is out.

        if (!IsPickable && !taken)
        {
            timeLeft -= dt;
            // The item goes on the first update where the time is below zero: after more than 15
            // seconds, not at 15 exactly.
            taken = timeLeft < 0;
        }

        // The special stops ticking once the item has been taken.
        if (!taken && Item.TickSpecial(dt))
        {
            // The item's special is ready: it is shown and heard.

            Manager?.RaiseCue(this, new ItemEffectCue("special_ready", Position, Vector3.UnitY, false, Item.PassiveSource));
            Manager?.RaiseCue(this, new SoundCue("staff_recharge01", SoundBank.Weapons, Position, Vector3.UnitY));
        }

        if (Body.IsRemoved || world.IsDisposed)
            return;

        // A pinned item is held still where it was pinned.

        if (pinned is { } spot)
        {
            // The pinned place is imposed on every update, so no push or gravity moves the item.
            Body.Position = spot;
            Body.Velocity = Vector3.Zero;
        }

        // An item that has fallen off the world goes.

        if (Body.Position.Y <= -50)
        {
            // The body stays until the manager removes the item and OnRemoved runs.
            taken = true;
            return;
        }

        // Anything that put it through a wall is backed out to the last place it was at.

        if (world.CastSegment(lastPosition, Body.Position, Body, levelOnly: false) is not null)
        {
            // The segment from the last accepted place to the new one ignores the item's own body;
            // velocity is cleared so it does not push through again.
            Body.Position = lastPosition;
            Body.Velocity = Vector3.Zero;
        }

        // lastPosition always holds the last place that passed the wall test.
        lastPosition = Body.Position;
    }

    private sealed class Contacts : IContactListener
    {
        // A character touching the item strikes it; anything else is an ordinary contact.

        public ContactResponse OnContact(PhysicsBody body, in Contact contact) =>
            contact.OtherBody?.Tag is Character ? ContactResponse.Strike : ContactResponse.Contact;
    }

    /// <inheritdoc />
    protected internal override void OnAdded()
    {
        // An item whose body has been removed cannot lie in the world again.

        if (Body.IsRemoved)
            throw new InvalidOperationException("a removed item cannot lie in the world again; drop a new one");
    }

    /// <inheritdoc />
    protected internal override void OnRemoved()
    {
        // The position is read before the body is removed, so the item keeps its place for
        // Position and Transform.
        if (!world.IsDisposed && !Body.IsRemoved)
        {
            // The last place is kept so the item still has a position once its body is gone.

            lastPosition = Body.Position;
            world.Remove(Body);
        }
    }
}
