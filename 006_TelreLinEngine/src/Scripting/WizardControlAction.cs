namespace TelreLin.Engine.Scripting;

/// <summary>
/// Takes the players' control of their wizards away or gives it back
/// (<c>&lt;wizardControl enabled="false"/&gt;</c>). Its lock is its own, apart from
/// <see cref="DisableInputAction"/>'s and a camera move's, so lifting one leaves the others in force.
/// </summary>
public sealed class WizardControlAction : ScriptAction
{
    /// <summary>Whether the players steer their wizards.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Replaying puts the lock of the restored scene back as it was.</summary>
    public override void Replay() => Execute();

    /// <summary>The scene's game state is the locker, so every wizardControl of the level holds the same lock.</summary>
    protected override void Execute()
    {
        if (Enabled)
        {
            Scene.Stage.UnlimitInput(Scene.Game);
        }
        else
        {
            Scene.Stage.LimitInput(Scene.Game);
        }
    }
}
