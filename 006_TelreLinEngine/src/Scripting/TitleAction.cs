namespace TelreLin.Engine.Scripting;

/// <summary>
/// Shows a title card over the level: its title and subtitle fade in, stand, and fade out.
/// </summary>
/// <param name="boss">Whether the card is styled as a boss's title.</param>
public abstract class TitleAction(bool boss) : ScriptAction
{
    private readonly bool boss = boss;

    /// <summary>The title, as a message-table key unless <see cref="Raw"/>; empty for none.</summary>
    public string Title { get; set; } = "";

    /// <summary>The subtitle, as a message-table key unless <see cref="Raw"/>; empty for none.</summary>
    public string SubTitle { get; set; } = "";

    /// <summary>Whether the title and subtitle are shown as written rather than looked up.</summary>
    public bool Raw { get; set; }

    /// <summary>Seconds the card stands fully shown.</summary>
    public float DisplayTime { get; set; } = 2f;

    /// <summary>Seconds the card fades in over.</summary>
    public float FadeIn { get; set; } = 1f;

    /// <summary>Seconds the card fades out over.</summary>
    public float FadeOut { get; set; } = 1f;

    /// <summary>Where the card stands across the screen: "left", "center" or "right".</summary>
    public string Alignment { get; set; } = "center";

    /// <summary>
    /// Empty texts are sent as none, and the alignment as its first letter ('c' when empty).
    /// </summary>
    protected override void Execute() => Scene.Stage.Request(new TitleRequest(
        Title.Length > 0 ? Title : null, SubTitle.Length > 0 ? SubTitle : null, Raw,
        DisplayTime, FadeIn, FadeOut, Alignment.Length > 0 ? Alignment[0] : 'c', boss));
}
