namespace TelreLin.Engine.Scripting;

/// <summary>
/// Unlocks an achievement only if no player has died in the level
/// (<c>&lt;conditionalUnlockAchievement name="..."/&gt;</c>): the level's feats that ask for a
/// clean run, the opposite of <see cref="AnyPlayerHasDiedCondition"/>.
/// </summary>
public sealed class ConditionalUnlockAchievementAction : ScriptAction
{
    /// <summary>The achievement's name, in any case.</summary>
    public string Name { get; set; } = "";

    protected override void Execute()
    {
        if (!Scene.Game.PlayerDiedInLevel)
        {
            Scene.Game.Achievements.Add(Name);
        }
    }
}
