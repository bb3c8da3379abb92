namespace TelreLin.Engine.Scripting;

/// <summary>Ends any running script dialog.</summary>
public sealed record EndDialogsRequest : ScriptRequest;
