using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// The revive spell: brings the player who has been down longest back up, in front of the
/// caster, at a tenth of his maximum health.
/// </summary>
public sealed class Revive : Magick
{
    /// <summary>How far in front of the caster the revivee appears.</summary>
    public const float Ahead = 4;

    /// <summary>The share of his maximum health given back.</summary>
    public const float HitPointShare = .1f;

    /// <summary>The sound played at the start of the cast.</summary>
    public const string CastSound = "magick_revive_cast";

    public Revive()
        : base(MagickType.Revive, "cast_magick_self")
    {
    }

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } manager
            || manager.Entities.Count + 2 > EntityManager.Capacity
            || manager.Session is not { } session
            || Revivee(session) is not { } revivee)
        {
            return Fail(caster);
        }

        Sound(caster, CastSound);

        // The spot is snapped to walkable ground 4 m along the caster's facing.
        manager.Add(new ReviveEffect(revivee, caster.World,
                                     manager.Walkable(caster.Position + caster.Body.Facing * Ahead,
                                                      NavMovement.Default),
                                     HitPointShare));
        return true;
    }

    /// <summary>
    /// Who would rise, if the spell were cast now: the longest-dead player there is, `null`
    /// if nobody qualifies.
    /// </summary>
    public static Player? Revivee(GameSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Player? revivee = null;
        foreach (Player player in session.Players)
        {
            // Strictly greater, so of equal ages the first in session order is kept. CanRise
            // already demands a DeadAge above zero.
            if (CanRise(player) && player.DeadAge > (revivee?.DeadAge ?? 0))
            {
                revivee = player;
            }
        }

        return revivee;
    }

    /// <summary>
    /// Raises a player at full health at the walkable spot nearest <paramref name="at"/>,
    /// detached from any caster.
    /// </summary>
    /// <returns><c>false</c> if a rise would not pass the level's cap or the player can't rise.</returns>
    public static bool RaiseAt(EntityManager manager, PhysicsWorld world, Player player, Vector3 at)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(player);
        // CanRise accepts an overkilled avatar even while it is reviving; otherwise only a dead
        // one not already reviving.
        if (!CanRise(player) || manager.Entities.Count + 2 > EntityManager.Capacity)
        {
            return false;
        }

        // A share of 1 raises him at full health.
        manager.Add(new ReviveEffect(player, world, manager.Walkable(at, NavMovement.Default), 1));
        return true;
    }

    /// <summary>
    /// Whether this player can be raised at all — not whether he is the longest-dead one there
    /// is, which is the spell's own choice (<see cref="Revivee"/>).
    /// </summary>
    public static bool CanRise(Player player) =>
        player.Playing
        && !player.Ressing
        && player.Avatar is { } avatar
        && (avatar.IsOverkilled || avatar.IsDead && !avatar.IsReviving)
        && player.DeadAge > float.Epsilon;
}
