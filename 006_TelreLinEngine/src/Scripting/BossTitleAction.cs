namespace TelreLin.Engine.Scripting;

/// <summary>Shows a boss's title card as the boss appears (<c>&lt;bossTitle title="..."/&gt;</c>).</summary>
public sealed class BossTitleAction() : TitleAction(boss: true);
