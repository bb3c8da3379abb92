namespace TelreLin.Engine.Scripting;

/// <summary>Fired when the scene changed.</summary>
public sealed record SceneChangedRequest(int From, int To, bool Kept) : ScriptRequest;
