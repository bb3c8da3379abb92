using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay;

/// <summary>
/// One seat of a <see cref="GameSession"/>: the avatar it steers, the magicks it has learnt and the
/// magick it has picked. The avatar may die and be replaced; the player stays.
/// </summary>
public sealed class Player
{
    private Character? avatar;

    /// <summary>Creates the player of seat <paramref name="id"/>; only a session hands out seats.</summary>
    internal Player(int id) => Id = id;

    /// <summary>The seat, from 0: scripts name players 1 to 4 and subtract one.</summary>
    public int Id { get; }

    /// <summary>
    /// The character this player steers, or null before one is spawned. A new avatar starts a new
    /// life, so <see cref="DeadAge"/> goes back to zero.
    /// </summary>
    public Character? Avatar
    {
        get => avatar;
        set
        {
            avatar = value;
            DeadAge = 0f;
        }
    }

    /// <summary>Whether the seat is taken by someone playing; an empty seat is skipped by revives, scripts and cameras.</summary>
    public bool Playing { get; set; } = true;

    /// <summary>Whether a revive is already raising this player, so a second one does not start.</summary>
    public bool Ressing { get; set; }

    /// <summary>
    /// Seconds the current avatar has lain dead. Revive raises the longest-dead player first;
    /// zero while alive.
    /// </summary>
    public float DeadAge { get; private set; }

    /// <summary>The magicks learnt, one bit per <see cref="MagickType"/> value (checkpoints save and restore it).</summary>
    public ulong UnlockedMagicks { get; set; }

    /// <summary>The magick the player has picked to cast next.</summary>
    public MagickType SelectedMagick { get; set; }

    /// <summary>Learns <paramref name="magick"/>; learning one twice changes nothing.</summary>
    public void Unlock(MagickType magick) => UnlockedMagicks |= Bit(magick);

    /// <summary>Whether <paramref name="magick"/> has been learnt.</summary>
    public bool HasUnlocked(MagickType magick) => (UnlockedMagicks & Bit(magick)) != 0;

    /// <summary>Counts the time the avatar lies dead; called from the avatar's own afterlife.</summary>
    internal void AgeDeath(float dt) => DeadAge += dt;

    /// <summary>The bit of a magick in <see cref="UnlockedMagicks"/>; only the 64 first values fit.</summary>
    private static ulong Bit(MagickType magick)
    {
        if (magick < 0 || (int)magick >= 64)
            throw new ArgumentOutOfRangeException(nameof(magick), magick, "has no unlock bit");
        return 1UL << (int)magick;
    }
}
