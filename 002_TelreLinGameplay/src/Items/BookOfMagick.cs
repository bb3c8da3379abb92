using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// A book from which the player learns a spell which it includes.
/// </summary>
public sealed class BookOfMagick : Entity
{
    /// <summary>
    /// The mass of the body of the book, in kg.
    /// </summary>
    public const float Mass = 10f;
    /// <summary>
    /// The size of the box of the body of the book, in m.
    /// </summary>
    public const float Size = 0.5f;

    private readonly PhysicsWorld world;
    private readonly PhysicsBody body;
    // The last known position of the body of the book.
    private Vector3 lastPosition;
    // How many seconds remain until the book is taken away of its own accord.
    private float timeout;
    private bool taken;

    protected internal override IEnumerable<PhysicsBody> Bodies
    {
        get
        {
            // An immovable book has no body, so it yields nothing.
            if (this.body is not null)
            {
                yield return this.body;
            }
        }
    }

    /// <summary>
    /// Creates a book with a spell in it.
    /// </summary>
    /// <param name="world">The physics simulation of the level in which the book will be used.</param>
    /// <param name="magick">The spell which the book includes.</param>
    /// <param name="position">The position of the book.</param>
    /// <param name="immovable">Whether the book is stuck in place, without a body.</param>
    /// <param name="velocity">The velocity with which the body starts.</param>
    /// <param name="timeout">
    /// How many seconds until the book disappears of its own accord; <c>0</c> for never.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="world"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="magick"/> is not a player magick, which lie strictly between <see cref="MagickType.ForceControl"/> and <see cref="MagickType.Laser" />.
    /// <para>-or-</para>
    /// <paramref name="timeout"/> is negative or not finite.
    /// </exception>
    public BookOfMagick(PhysicsWorld world, MagickType magick, Vector3 position, bool immovable, Vector3 velocity = default, float timeout = 0f)
    {
        // The world is required even for an immovable book, since the position checks ask whether
        // it is disposed.
        this.world = world ?? throw new ArgumentNullException(nameof(world));

        // Both ends of the range are excluded.
        if (magick <= MagickType.ForceControl || magick >= MagickType.Laser)
        {
            throw new ArgumentOutOfRangeException(nameof(magick), magick, "not a player magick");
        }

        if (!float.IsFinite(timeout) || timeout < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "must be finite and not negative");
        }

        this.Magick = magick;
        this.lastPosition = position;
        this.timeout = timeout;

        if (immovable)
        {
            // An immovable book has no body and stays where it was placed.
            return;
        }

        // A box which reaches to the waist of a character.
        this.body = world.AddBody(new BoxShape(new(Size)), position, Mass, default);
        this.body.Velocity = velocity;
        this.body.Tag = this;
        // The listener lets characters push into the book without being knocked back.
        this.body.Listener = new Contacts();
    }

    /// <summary>
    /// The spell which the book holds within.
    /// </summary>
    public MagickType Magick { get; }
    /// <summary>
    /// The identifier of the trigger which is run when a character picks up the book.
    /// </summary>
    public int OnPickupTrigger { get; set; }

    /// <summary>
    /// Once the body is gone or the world is disposed, the last position recorded is used.
    /// </summary>
    public override Vector3 Position => this.body is { IsRemoved: false } && !this.world.IsDisposed ? this.body.Position : this.lastPosition;
    public override float Radius => Size;
    public override bool IsDead => this.taken;
    public override bool IsRemovable => this.taken;
    /// <summary>
    /// Takes the book away and teaches its spell: to the picker in a versus game, otherwise to all players.
    /// </summary>
    /// <param name="picker">The player who picked up the book; required in a versus game.</param>
    /// <returns><see langword="true" /> if the book was just taken away; otherwise <see langword="false" />.</returns>
    public bool Unlock(Player picker)
    {
        // Fails if the book is already taken, has no manager in a game session, or is picked in a
        // versus game with no picker.
        if (this.taken || this.Manager?.Session is not GameSession session || session.Type is GameType.Versus && picker is null)
        {
            return false;
        }

        // The book is marked before its spell is taught, so a second call returns false.
        this.taken = true;

        if (session.Type is GameType.Versus)
        {
            picker.Unlock(this.Magick);
        }
        else
        {
            session.UnlockForAll(this.Magick);
        }

        return true;
    }

    public override void Update(float dt)
    {
        // A timeout of 0 means never. Once it has run out, the book is taken and the timeout is
        // not counted down again.
        if (this.timeout > 0f)
        {
            this.timeout -= dt;
            this.taken |= this.timeout <= 0f;
        }

        if (this.body is { IsRemoved: false } && !this.world.IsDisposed)
        {
            // The position is recorded every frame so it stays known after the body is removed.
            this.lastPosition = this.body.Position;

            // A book which has fallen out of the level cannot be reached, so it is taken away.
            this.taken |= this.lastPosition.Y <= -50f;
        }
    }

    protected internal override void OnRemoved()
    {
        // The body is removed only while it and the world still exist. The final position is kept
        // first.
        if (this.body is { IsRemoved: false } && !this.world.IsDisposed)
        {
            this.lastPosition = this.body.Position;
            this.world.Remove(this.body);
        }
    }

    /// <summary>
    /// Lets characters touch the body of the book without the normal impact.
    /// </summary>
    private sealed class Contacts : IContactListener
    {
        public ContactResponse OnContact(PhysicsBody body, in Contact contact) =>
            contact.OtherBody?.Tag is Character ? ContactResponse.IgnoreNormalImpact : ContactResponse.Normal;
    }
}
