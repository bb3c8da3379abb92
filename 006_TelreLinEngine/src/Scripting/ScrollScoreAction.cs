namespace TelreLin.Engine.Scripting;

/// <summary>Scrolls the players' score up the screen (<c>&lt;scrollScore/&gt;</c>).</summary>
public sealed class ScrollScoreAction : ScriptAction
{
    protected override void Execute() => Scene.Stage.Request(new ScrollScoreRequest());
}
