namespace TelreLin.Engine.Scripting;

/// <summary>
/// Counts a moose the players found (<c>&lt;foundMoose id="..."/&gt;</c>) in <see cref="ScriptGame.Moose"/>; each
/// one counts once, however often the script runs.
/// </summary>
public sealed class FoundMooseAction : ScriptAction
{
    /// <summary>The name it is counted under; empty for the trigger's own.</summary>
    public string Id { get; set; } = "";

    protected override void Execute() => Scene.Game.Moose.Add(Id.Length > 0 ? Id : Parent.Id);
}
