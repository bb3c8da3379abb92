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
}
