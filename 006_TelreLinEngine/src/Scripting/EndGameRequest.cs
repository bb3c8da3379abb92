namespace TelreLin.Engine.Scripting;

/// <summary>
/// Asks the shell to end the level with an outcome.
/// </summary>
/// <param name="Outcome">How the level ended.</param>
/// <param name="Phony">Whether the ending leads to no next screen.</param>
public sealed record EndGameRequest(EndGameCondition Outcome, bool Phony) : ScriptRequest;
