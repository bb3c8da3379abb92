using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Scripting;

/// <summary>Starts a music cue from a sound bank.</summary>
public sealed record PlayMusicRequest(SoundBanks Bank, string Cue, float? Focus) : ScriptRequest;
