/*
 * A script node plus a flag that ActionBlock uses to drop it from non-looped variants.
 */
namespace TelreLin.Content.Levels;

public sealed record ScriptAction(ScriptNode Node, bool Looped);
