namespace TelreLin.Engine.Scripting;

/// <summary>
/// Draws the music toward a place of the level (<c>&lt;setMusicFocus area="..." radius="..."/&gt;</c>):
/// the nearer the listener to it, the more the music's focus is on it.
/// </summary>
public sealed class SetMusicFocusAction : ScriptAction
{
    /// <summary>The locator or area the music is drawn toward.</summary>
    public string Area { get; set; } = "";

    /// <summary>How far around the place the music is drawn, in world units.</summary>
    public float Radius { get; set; }

    /// <summary>How far from the place the focus is cleared again, in world units.</summary>
    public float ClearTo { get; set; }

    protected override void Execute() => Scene.Stage.Request(new MusicFocusRequest(
        Scene.Places.Placement(Hash(Area), Scene.Random).Translation, Radius, ClearTo));
}
