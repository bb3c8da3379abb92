namespace TelreLin.Engine.Scripting;

/// <summary>
/// Ends the level (<c>&lt;endGame condition="win"/&gt;</c>), won or lost; a phony ending shows its
/// outcome and leads to no next screen.
/// </summary>
public sealed class EndGameAction : ScriptAction
{
    /// <summary>How the level ends.</summary>
    public EndGameCondition Condition { get; set; }

    /// <summary>Whether the ending leads to no next screen.</summary>
    public bool Phony { get; set; }

    protected override void Execute() => Scene.Stage.Request(new EndGameRequest(Condition, Phony));
}
