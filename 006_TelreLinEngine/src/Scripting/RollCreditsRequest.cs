namespace TelreLin.Engine.Scripting;

/// <summary>Asks for the credits to roll over the screen.</summary>
public sealed record RollCreditsRequest : ScriptRequest;
