using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// A player playing dead, lying still for <see cref="RiseDelay"/> seconds before getting back up where
/// he fell. <c>Ressing</c> clears exactly when he is meant to be alive again.
/// </summary>
public sealed class ReviveEffect : Entity, IMagickEffect
{
    /// <summary>
    /// Update checks timer * 4 &gt; 1, which is timer &gt; 0.25 and only matches this value; change
    /// both together.
    /// </summary>
    public const float RiseDelay = 0.25f;

    public const float Linger = 3f;

    public const string RiseSound = "magick_revive";

    private readonly PhysicsWorld world;
    private readonly Vector3 position;
    private readonly float share;

    private float timer;
    private bool risen;

    internal ReviveEffect(Player player, PhysicsWorld world, Vector3 position, float share)
    {
        Player = player;
        this.world = world;
        this.position = position;
        this.share = share;

        player.Ressing = true;
    }

    public Player Player { get; }

    /// <summary>
    /// The avatar being raised. A revive is only made for a player whose avatar lies dead (see
    /// <see cref="Revive.CanRise"/>), and the rise swaps in the new body, so there is always one.
    /// </summary>
    public Character Owner => Player.Avatar!;

    public override Vector3 Position => position;
    public override float Radius => 1f;

    /// <summary>
    /// Dead only after the rise has happened and the Linger countdown has run out, so the entity
    /// stays Linger seconds past the rise.
    /// </summary>
    public override bool IsDead => risen && timer <= 0f;
    public override bool IsRemovable => IsDead;

    /// <summary>
    /// Ends the effect at once, without a new body.
    /// </summary>
    public void End()
    {
        var player = Player;

        risen = true;
        timer = 0f;

        player.Ressing = false;
    }

    public override void Update(float dt)
    {
        if (risen)
        {
            timer -= dt;
            return;
        }

        timer += dt;

        // Before the rise the timer counts up; after it, the same field counts Linger down.
        if (timer * 4f <= 1f) return;

        risen = true;
        timer = Linger;
        // Ressing clears before the checks below, so it clears even when no new body is made.
        Player.Ressing = false;

        if (!Player.Playing) return;

        // Only a dead avatar gets replaced.
        if (Player.Avatar is not { } old || (!old.IsDead && !old.IsOverkilled)) return;

        // No new body with no manager, 512 or more entities, or a disposed or stepping world; the
        // player stays dead.
        if (Manager is not { } manager || manager.Entities.Count >= EntityManager.Capacity || world.IsDisposed || world.IsStepping) return;

        Player.Avatar = Rise(manager, old);
    }

    /// <summary>
    /// Clears Ressing even when the effect is removed before the rise.
    /// </summary>
    protected internal override void OnRemoved()
        => Player.Ressing = false;

    private Character Rise(EntityManager manager, Character old)
    {
        // Back on the ground below the spot if there is any within reach, otherwise at the spot itself.
        var spawn = world.CastSegment(position + Vector3.UnitY, position - Vector3.UnitY * 4f) is { } hit
            ? hit.Position + Vector3.UnitY * (0.1f - old.Body.HeightOffset)
            : position;

        var players = manager.Session?.Players.Count(p => p.Playing) ?? 1;

        var revived = new Character(old.Template, world, spawn, players, animations: old.Animator?.Animations)
        {
            IsPlayer = true,

            Player = Player,

            RemoveAfterDeath = old.RemoveAfterDeath
        };

        try
        {
            manager.Add(revived);
        }
        catch
        {
            // The new character's physics body is taken out of the world again, and the exception
            // still propagates.
            world.Remove(revived.Body.Body);
            throw;
        }

        // The unique id moves over from the old body to the new one.
        var id = old.UniqueId;

        // The id moves only once the add has succeeded; the old body is cleared before its corpse
        // goes.
        old.UniqueId = 0;
        old.RemoveCorpse();

        revived.UniqueId = id;
        revived.Rise(share);

        revived.RaiseCue(new SoundCue(RiseSound, SoundBank.Spells, revived.Position, revived.Body.Facing));

        return revived;
    }
}
