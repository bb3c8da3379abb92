namespace TelreLin.Engine.Scripting;

/// <summary>Sets the volume of a sound the scripts started under a name (<c>&lt;setVolume id="..." volume="0.5"/&gt;</c>).</summary>
public sealed class SetVolumeAction : ScriptAction
{
    /// <summary>The name the sound was played under.</summary>
    public string Id { get; set; } = "";

    /// <summary>The volume, 1 being the cue's own.</summary>
    public float Volume { get; set; } = 1f;

    protected override void Execute() => Scene.Stage.Request(new SetVolumeRequest(Hash(Id), Volume));
}
