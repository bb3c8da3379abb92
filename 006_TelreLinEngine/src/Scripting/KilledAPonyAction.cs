namespace TelreLin.Engine.Scripting;

/// <summary>
/// Counts a pony the players killed (<c>&lt;killedAPony id="..."/&gt;</c>) in <see cref="ScriptGame.Ponies"/>; each
/// one counts once, however often the script runs.
/// </summary>
public sealed class KilledAPonyAction : ScriptAction
{
    /// <summary>The name it is counted under; empty for the trigger's own.</summary>
    public string Id { get; set; } = "";

    protected override void Execute() => Scene.Game.Ponies.Add(Id.Length > 0 ? Id : Parent.Id);
}
