namespace TelreLin.Engine.Scripting;

/// <summary>
/// Unlocks an achievement (<c>&lt;unlockAchievement name="..."/&gt;</c>); from then on
/// <see cref="HasAchievementCondition"/> holds for it. Unlocking one twice is the same as once.
/// </summary>
public sealed class UnlockAchievementAction : ScriptAction
{
    /// <summary>The achievement's name, in any case.</summary>
    public string Name { get; set; } = "";

    protected override void Execute() => Scene.Game.Achievements.Add(Name);
}
