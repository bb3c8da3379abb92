namespace TelreLin.Content.Magicka;

/// <summary>
/// The character animations a dialog line can play, named as the dialog files write them (the
/// <c>anim</c> attribute) and as the models name their clips, so a value's name is the clip to
/// play. <see cref="NONE"/> leaves the speaker's animation alone.
/// </summary>
public enum Animation
{
    NONE,
    idle,
    idle_agg,
    idle_wnd,
    talk_casual0,
    emote_confused0,
    point,
    block,
    revive,
    spawn,
    stunned,
    special0,
}
