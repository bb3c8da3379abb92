namespace TelreLin.Engine.Scripting;

/// <summary>
/// Opens a section of the level played with the default avatar (<c>&lt;beginDefaultAvatarSection/&gt;</c>):
/// the flag stays in force, and is kept by checkpoints, until
/// <see cref="EndDefaultAvatarSectionAction"/> closes it.
/// </summary>
public sealed class BeginDefaultAvatarSectionAction : ScriptAction
{
    /// <summary>Replaying opens the section again, so a restored scene is back inside it.</summary>
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Game.DefaultAvatarSection = true;
}
