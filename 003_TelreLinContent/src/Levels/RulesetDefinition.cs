/*
 * Pairs a ruleset type with the script node that defines it.
 */
namespace TelreLin.Content.Levels;

public sealed record RulesetDefinition(RulesetType Type, ScriptNode Node);
