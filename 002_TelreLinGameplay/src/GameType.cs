namespace TelreLin.Gameplay;

/// <summary>The mode of play of a session.</summary>
public enum GameType
{
    /// <summary>
    /// No member is zero, so default(GameType) matches no named mode.
    /// </summary>
    Campaign = 1,
    Challenge = 2,
    Versus = 4,
    Mythos = 8,
    StoryChallenge = 22,

    /// <summary>A lone level played by one player, outside any campaign.</summary>
    SinglePlayer = 32,

    /// <summary>Versus where each player fights for himself.</summary>
    Deathmatch = 64,
}
