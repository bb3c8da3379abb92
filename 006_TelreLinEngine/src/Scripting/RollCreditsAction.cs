namespace TelreLin.Engine.Scripting;

/// <summary>Rolls the credits (<c>&lt;rollCredits/&gt;</c>), at the end of the story.</summary>
public sealed class RollCreditsAction : ScriptAction
{
    protected override void Execute() => Scene.Stage.Request(new RollCreditsRequest());
}
