namespace TelreLin.Engine.Scripting;

/// <summary>Stops the music playing (<c>&lt;stopMusic/&gt;</c>).</summary>
public sealed class StopMusicAction : ScriptAction
{
    protected override void Execute() => Scene.Stage.Request(new StopMusicRequest());
}
