namespace TelreLin.Engine.Scripting;

/// <summary>Shows the HUD and the hints again (<c>&lt;enableUI/&gt;</c>).</summary>
public sealed class EnableUiAction : ScriptAction
{
    /// <summary>Replaying shows the HUD of the restored scene again.</summary>
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Stage.IsUiEnabled = true;
}
