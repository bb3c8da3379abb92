namespace TelreLin.Engine.Scripting;

/// <summary>Hides the HUD and the hints (<c>&lt;disableUI/&gt;</c>) until <see cref="EnableUiAction"/> shows them again.</summary>
public sealed class DisableUiAction : ScriptAction
{
    /// <summary>Replaying hides the HUD of the restored scene again.</summary>
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Stage.IsUiEnabled = false;
}
