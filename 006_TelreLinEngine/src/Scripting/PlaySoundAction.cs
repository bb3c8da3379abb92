using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Plays a sound cue (<c>&lt;playSound cue="[bank/]cue" id="..." area="..."/&gt;</c>). A sound
/// played under an id can be stopped (<see cref="StopSoundAction"/>) or retuned
/// (<see cref="SetVolumeAction"/>) later; one without is a one-off. A sound with an area plays
/// there, one without plays everywhere.
/// </summary>
public sealed class PlaySoundAction : ScriptAction
{
    private (SoundBanks Bank, string Cue) cue;

    /// <summary>The cue, with its bank before a '/'; a cue alone is in the misc bank.</summary>
    public string Cue { get; set; } = "";

    /// <summary>The name the sound is played under; empty for a one-off.</summary>
    public string Id { get; set; } = "";

    /// <summary>The locator or area the sound plays at; empty for everywhere.</summary>
    public string Area { get; set; } = "";

    /// <summary>The volume, or none for the cue's own.</summary>
    public float? Volume { get; set; }

    /// <summary>How far the sound carries from its place, in world units.</summary>
    public float Radius { get; set; }

    /// <summary>Whether the sound is heard from its place rather than evenly.</summary>
    public bool Apply3D { get; set; }

    /// <summary>The cue is read once, so a bad bank fails the level load.</summary>
    public override void Initialize() => cue = ScriptCues.Read(Cue, SoundBanks.Misc, "playSound");

    protected override void Execute()
    {
        // The place is drawn from the scene's random source, so a sound in an area may start in a
        // different spot each run.
        System.Numerics.Vector3? at = Area.Length > 0 ? Scene.Places.Placement(Hash(Area), Scene.Random).Translation : null;
        Scene.Stage.Request(new PlaySoundRequest(Id.Length > 0 ? Hash(Id) : 0, cue.Bank, cue.Cue, Volume, at, Radius, Apply3D));
    }
}
