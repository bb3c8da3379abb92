/*
 * Faction flags that combine bitwise, so one combatant can carry several factions and be tested
 * against a set of them.
 */
namespace TelreLin.Gameplay.Characters;

/// <summary>Defines whether <see cref="Character">a combatant</see> is an enemy or not.</summary>
[Flags]
public enum Factions
{
    None = 0,
    Evil = 1 << 0,
    Wild = 1 << 1,
    Friendly = 1 << 2,
    Demon = 1 << 3,
    Undead = 1 << 4,
    Human = 1 << 5,
    Wizard = 1 << 6,
    /// <summary>
    /// 0xFF sets bits 0 to 7: every faction from Evil to Wizard plus the unnamed bit 7, but no
    /// player or team bit.
    /// </summary>
    Neutral = 0xFF,
    Player0 = 1 << 8,
    Player1 = 1 << 9,
    Player2 = 1 << 10,
    Player3 = 1 << 11,
    TeamRed = 1 << 12,
    TeamBlue = 1 << 13,
    /// <summary>
    /// Bits 8 to 13 (0x3F00), so testing against it matches any single player or team flag.
    /// </summary>
    Players = Player0 | Player1 | Player2 | Player3 | TeamRed | TeamBlue,
}
