/*
 * Groups a level's regular and random script actions and expands them into alternative node lists.
 */
namespace TelreLin.Content.Levels;

public sealed record ActionBlock(IReadOnlyList<ScriptAction> Regular, IReadOnlyList<RandomGroup> Random)
{
    public IReadOnlyList<ScriptAction> Regular { get; init => field = ReadOnly.List(value); } = ReadOnly.List(Regular);
    public IReadOnlyList<RandomGroup> Random { get; init => field = ReadOnly.List(value); } = ReadOnly.List(Random);

    public IReadOnlyList<IReadOnlyList<ScriptNode>> Variants(bool looped)
    {
        // Looped entries are kept only when looped is true.
        ScriptNode[] plain = Regular.Where(a => looped || !a.Looped).Select(a => a.Node).ToArray();
        RandomGroup[] groups = Random.Where(g => looped || !g.Looped).ToArray();
        if (groups.Length > 0)
        {
            // Two groups and three plain nodes give two lists, each a group's actions followed by
            // the three nodes.
            return groups.Select(g => ReadOnly.List(g.Actions.Concat(plain))).ToArray();
        }

        return new[] { ReadOnly.List(plain) };
    }
}
