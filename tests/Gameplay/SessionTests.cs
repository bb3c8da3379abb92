using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>The session's players: what they may cast, and how long their avatars lie dead.</summary>
public class SessionTests
{
    [Fact]
    public void PlayersCastOnlyTheMagicksTheyLearntAndCreaturesCastAll()
    {
        var session = new GameSession(GameType.Campaign);
        var (first, second) = (session.AddPlayer(), session.AddPlayer());
        // Players get ids from 0 in the order they are added.
        Assert.Equal((0, 1), (first.Id, second.Id));

        Assert.False(session.IsMagickAllowed(first, MagickType.Haste));
        // A null player, a creature, may cast any magick.
        Assert.True(session.IsMagickAllowed(null, MagickType.Haste));

        session.UnlockForAll(MagickType.Haste);
        second.Unlock(MagickType.Rain);
        Assert.True(session.IsMagickAllowed(first, MagickType.Haste));
        Assert.False(session.IsMagickAllowed(first, MagickType.Rain));
        // Each magick is one bit in the mask. The second player holds Rain, its own unlock, and
        // Haste, unlocked for all.
        Assert.Equal(1UL << (int)MagickType.Haste | 1UL << (int)MagickType.Rain, second.UnlockedMagicks);
    }

    [Fact]
    public void ASessionSeatsFourPlayers()
    {
        var session = new GameSession(GameType.Versus);
        for (var i = 0; i < GameSession.MaxPlayers; i++)
            session.AddPlayer();
        // The fifth seat is refused with an exception.
        Assert.Throws<InvalidOperationException>(session.AddPlayer);
    }

    [Fact]
    public void TheLongestDeadPlayerIsTheOneRevived()
    {
        using var world = new PhysicsWorld();
        var session = new GameSession(GameType.Campaign);
        var template = new CharacterTemplate("wizard", Factions.Wizard, 100f, 1f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);
        // Giving a player a new avatar resets its DeadAge to 0.
        Character Avatar(Player player) => player.Avatar = new Character(template, world, Vector3.Zero) { IsPlayer = true, Player = player };
        var (early, late) = (session.AddPlayer(), session.AddPlayer());
        var (first, second) = (Avatar(early), Avatar(late));
        var lethal = new DamageEntry(AttackProperties.Damage, Elements.Earth, 500, 1);

        first.Damage(lethal, null, Vector3.Zero);
        // The first avatar dies 30 frames before the second, and both then age together, so early
        // stays dead longer.
        for (var i = 0; i < 30; i++) first.Update(1 / 60f);
        second.Damage(lethal, null, Vector3.Zero);
        for (var i = 0; i < 30; i++)
        {
            first.Update(1 / 60f);
            second.Update(1 / 60f);
        }

        Assert.True(early.DeadAge > late.DeadAge && late.DeadAge > 0);
        // Revivee picks the player with the largest DeadAge.
        Assert.Same(early, Revive.Revivee(session));

        // A new body starts a new life.
        Avatar(early);
        Assert.Equal(0, early.DeadAge);
        Assert.Same(late, Revive.Revivee(session));
    }
}
