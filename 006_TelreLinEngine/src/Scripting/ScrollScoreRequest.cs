namespace TelreLin.Engine.Scripting;

/// <summary>Asks for the players' score to be scrolled up the screen.</summary>
public sealed record ScrollScoreRequest : ScriptRequest;
