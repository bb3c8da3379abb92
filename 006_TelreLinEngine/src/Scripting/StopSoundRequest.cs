namespace TelreLin.Engine.Scripting;

/// <summary>Stops a previously started sound cue.</summary>
public sealed record StopSoundRequest(int Id, bool Instant) : ScriptRequest;
