namespace TelreLin.Engine.Scripting;

/// <summary>Flashes the screen white (<c>&lt;flash time="0.2"/&gt;</c>).</summary>
public sealed class FlashAction : ScriptAction
{
    /// <summary>How long the flash lasts, in seconds.</summary>
    public float Time { get; set; }

    protected override void Execute() => Scene.Stage.Request(new FlashRequest(Time));
}
