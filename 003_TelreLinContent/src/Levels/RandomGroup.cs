/*
 * Script nodes forming one alternative variant in an action block, with a looped flag.
 */
namespace TelreLin.Content.Levels;

public sealed record RandomGroup(IReadOnlyList<ScriptNode> Actions, bool Looped)
{
    public IReadOnlyList<ScriptNode> Actions { get; init => field = ReadOnly.List(value); } = ReadOnly.List(Actions);
}
