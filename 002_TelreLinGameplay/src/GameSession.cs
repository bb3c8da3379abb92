using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay;

/// <summary>
/// One game being played: its mode and the players taking part. The level's entities reach it
/// through their manager to find the players, their avatars and what magicks they may use.
/// </summary>
public sealed class GameSession
{
    /// <summary>The most players one session seats.</summary>
    public const int MaxPlayers = 4;

    private readonly List<Player> players = [];

    /// <summary>Starts a session of the given mode, with no players yet.</summary>
    public GameSession(GameType type) => Type = type;

    /// <summary>The mode of play: versus games keep what each player learns to himself.</summary>
    public GameType Type { get; }

    /// <summary>The players, in seat order.</summary>
    public IReadOnlyList<Player> Players => players;

    /// <summary>Seats a new player in the next free seat.</summary>
    public Player AddPlayer()
    {
        if (players.Count >= MaxPlayers)
            throw new InvalidOperationException($"a session seats at most {MaxPlayers} players");
        var player = new Player(players.Count);
        players.Add(player);
        return player;
    }

    /// <summary>Teaches a magick to every player of the session (a book picked up outside versus).</summary>
    public void UnlockForAll(MagickType magick)
    {
        foreach (var player in players)
            player.Unlock(magick);
    }

    /// <summary>
    /// Whether <paramref name="player"/> may cast <paramref name="magick"/>: a player only what he
    /// has learnt; a character with no player (a creature) everything.
    /// </summary>
    public bool IsMagickAllowed(Player? player, MagickType magick) => player is null || player.HasUnlocked(magick);
}
