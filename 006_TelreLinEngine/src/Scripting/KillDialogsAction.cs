namespace TelreLin.Engine.Scripting;

/// <summary>Ends every dialog being spoken (<c>&lt;killDialogs/&gt;</c>), as a cutscene that kills dialogs does.</summary>
public sealed class KillDialogsAction : ScriptAction
{
    protected override void Execute() => Scene.Stage.Request(new EndDialogsRequest());
}
