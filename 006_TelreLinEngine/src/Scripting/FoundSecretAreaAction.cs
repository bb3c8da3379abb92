namespace TelreLin.Engine.Scripting;

/// <summary>
/// Counts a secret area the players found (<c>&lt;foundSecretArea id="..."/&gt;</c>) in <see cref="ScriptGame.SecretAreas"/>; each
/// one counts once, however often the script runs.
/// </summary>
public sealed class FoundSecretAreaAction : ScriptAction
{
    /// <summary>The name it is counted under; empty for the trigger's own.</summary>
    public string Id { get; set; } = "";

    protected override void Execute() => Scene.Game.SecretAreas.Add(Id.Length > 0 ? Id : Parent.Id);
}
