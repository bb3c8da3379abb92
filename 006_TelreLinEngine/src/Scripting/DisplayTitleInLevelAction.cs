namespace TelreLin.Engine.Scripting;

/// <summary>Shows the level's title card, the banner on entering a level (<c>&lt;displayTitleInLevel title="..."/&gt;</c>).</summary>
public sealed class DisplayTitleInLevelAction() : TitleAction(boss: false);
