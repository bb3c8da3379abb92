using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

/// <summary>The game's players, for a condition to quantify over.</summary>
public abstract class PlayerCondition : ScriptCondition
{
    /// <summary>All players in the game, playing or not.</summary>
    protected IReadOnlyList<Player> Players => Scene.World.Session?.Players ?? [];

    /// <summary>The avatars of the playing players.</summary>
    protected IEnumerable<Character> Avatars =>
        Players.Where(p => p.Playing && p.Avatar is not null).Select(p => p.Avatar!);
}

/// <summary>
/// Whether a player wears the named spellcasting hat.
/// </summary>
/// <remarks>
/// The names match the robe items' template names case-insensitively.
/// </remarks>
public sealed class RobeInUseCondition : PlayerCondition
{
    /// <summary>The robe's template name.</summary>
    public string Name { get; set; } = "";

    /// <summary>One-based player, <c>0</c> for any.</summary>
    public int Player { get; set; }

    /// <summary>
    /// An empty Name never holds. Player is one-based against the zero-based Id, so Player 2
    /// matches Id 1. Players who are not playing, or have no avatar, never match.
    /// </summary>
    protected override bool Holds(Character sender) =>
        Name.Length > 0 && Players.Any(p =>
            (Player == 0 || p.Id == Player - 1) && p.Playing &&
            string.Equals(p.Avatar?.Template.Id, Name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// How many players are playing.
/// </summary>
public sealed class PlayerCountCondition : PlayerCondition
{
    public CompareMethod CompareMethod { get; set; }
    public int Nr { get; set; }

    /// <summary>
    /// Only playing players are counted. With no session the list is empty, so the count is 0.
    /// </summary>
    protected override bool Holds(Character sender) =>
        Compare(CompareMethod, Players.Count(p => p.Playing), Nr);
}

/// <summary>
/// Whether any player is suffering the named status.
/// </summary>
public sealed class PlayersHaveStatusEffectCondition : PlayerCondition
{
    public StatusEffects StatusEffect { get; set; }

    /// <summary>
    /// StatusEffect is tested as flags: any one of its bits being active is enough, and 0 never
    /// holds.
    /// </summary>
    protected override bool Holds(Character sender) =>
        Avatars.Any(a => (a.Statuses.Active & StatusEffect) != 0);
}

/// <summary>
/// Whether any player's spell queue holds the element.
/// </summary>
public sealed class PlayerHasElementCondition : PlayerCondition
{
    public Elements Element { get; set; }

    /// <summary>
    /// Holds if any queued entry shares a bit with Element; an empty queue never holds.
    /// </summary>
    protected override bool Holds(Character sender) =>
        Avatars.Any(a => a.SpellQueue.Entries.Any(e => (e.Element & Element) != 0));
}
