namespace TelreLin.Engine.Scripting;

/// <summary>
/// Closes the section <see cref="BeginDefaultAvatarSectionAction"/> opened
/// (<c>&lt;endDefaultAvatarSection/&gt;</c>).
/// </summary>
public sealed class EndDefaultAvatarSectionAction : ScriptAction
{
    /// <summary>Replaying closes the section again.</summary>
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Game.DefaultAvatarSection = false;
}
