/*
 * Holds localized texts keyed by a hash of their key; a table is never changed after construction,
 * and With and WithPlayers return new tables. Get returns one text as stored, while
 * GetWithReferences and ParseReferences run ReplaceReferences, which splices referenced texts in
 * under a Budget shared by the whole call.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelreLin.Content.Localization;

/// <summary>
/// Localized strings by hashed key. Texts may refer to other entries as "#key;", which are
/// expanded with a bounded depth, number of expansions and result length; "#players" stands for the
/// current player list.
/// </summary>
public sealed class StringTable
{
    public const int MaxReferenceDepth = 16;
    public const int MaxExpansions = 1024;
    public const int MaxExpandedLength = 65536;

    private const string WhiteText = "[c=1,1,1]";
    private const string ColorEnd = "[/c]";

    /// <summary>
    /// Get and Expand answer "#players" from the players field before any lookup, so a stored
    /// "#players" entry is never returned.
    /// </summary>
    private static readonly int PlayersId = Id("#players");

    private readonly FrozenDictionary<int, string> strings;
    private readonly string players;

    private StringTable(FrozenDictionary<int, string> strings, string players)
    {
        this.strings = strings;
        this.players = players;
    }

    public static StringTable Empty { get; } = new StringTable(FrozenDictionary<int, string>.Empty, "");

    public int Count => strings.Count;

    public static int Id(string key) => LegacyStringHash.Lower(key);

    public static StringTable Create(IEnumerable<LocEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var byId = new Dictionary<int, string>();
        // Indexer assignment means a repeated key keeps the last text seen.
        foreach (var entry in entries) byId[Id(entry.Key)] = entry.Text;
        return new StringTable(byId.ToFrozenDictionary(), "");
    }

    /// <summary>
    /// Adds entries whose keys are not in the table yet; existing texts win.
    /// </summary>
    public StringTable With(IEnumerable<LocEntry> extra)
    {
        ArgumentNullException.ThrowIfNull(extra);

        var byId = new Dictionary<int, string>(strings);
        foreach (var entry in extra) byId.TryAdd(Id(entry.Key), entry.Text);
        return new StringTable(byId.ToFrozenDictionary(), players);
    }

    public StringTable WithPlayers(string playerList)
    {
        ArgumentNullException.ThrowIfNull(playerList);
        return new StringTable(strings, playerList);
    }

    /// <summary>
    /// Joins names as "a, b & c".
    /// </summary>
    public static string PlayerList(IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);

        if (names.Count > 1)
        {
            // For [a, b, c] this gives "a, b & c"; a single name comes back unchanged and an empty
            // list gives an empty string.
            return string.Join(", ", names.Take(names.Count - 1)) + " & " + names[names.Count - 1];
        }
        return string.Concat(names);
    }

    public bool TryGetRaw(int id, out string text) => strings.TryGetValue(id, out text);

    public string Get(int id)
    {
        if (id == PlayersId) return players;
        if (!strings.TryGetValue(id, out string text)) return NotFound(id);
        // Turns the two-character sequence backslash-n into a newline; Expand returns texts
        // without this step.
        return text.Replace("\\n", "\n", StringComparison.Ordinal);
    }

    public string Get(string key) => Get(Id(key));

    public string GetWithReferences(int id, string colorCode = null) => Expand(id, colorCode, 0, new Budget());

    public string ParseReferences(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each reference becomes its Get text in white colour tags; scanning resumes at the
        // inserted text, so references inside it are replaced too, within the budget.
        return ReplaceReferences(text, id => WhiteText + Get(id) + ColorEnd, new Budget());
    }

    private string Expand(int id, string colorCode, int depth, Budget budget)
    {
        if (id == PlayersId) return players;
        if (!strings.TryGetValue(id, out string text)) return NotFound(id);

        return ReplaceReferences(text, reference =>
        {
            // Beyond depth 16 a reference expands to nothing, which ends self-references. With
            // "#a" = "Hi #b;!" and "#b" = "Bob", the result is "Hi Bob!", or "Hi
            // [c=1,0,0]Bob[/c]!" with that colour code.
            string expanded = depth < MaxReferenceDepth ? Expand(reference, colorCode, depth + 1, budget) : "";
            return colorCode != null ? colorCode + expanded + ColorEnd : expanded;
        }, budget);
    }

    private static string ReplaceReferences(string text, Func<int, string> replacement, Budget budget)
    {
        // The next search starts at the inserted value, so that value is rescanned; each
        // replacement spends one unit of the shared budget.
        for (int start = text.IndexOf('#'); start >= 0 && budget.Left > 0; start = text.IndexOf('#', start))
        {
            int end = text.IndexOf(';', start + 1);
            if (end < 0) break;

            budget.Left--;
            // The key runs from '#' up to but excluding ';', so "#name;" is looked up as
            // Id("#name").
            string value = replacement(Id(text.Substring(start, end - start)));
            // If the spliced text would exceed MaxExpandedLength, scanning stops and this and
            // later references stay as written; long arithmetic prevents overflow.
            if ((long)text.Length - (end + 1 - start) + value.Length > MaxExpandedLength) break;

            text = string.Concat(text.AsSpan(0, start), value.AsSpan(), text.AsSpan(end + 1));
        }
        return text;
    }

    private static string NotFound(int id) => "NOT FOUND: " + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One instance is shared by every nested Expand call, so MaxExpansions caps the total
    /// replacements, not each level.
    /// </summary>
    private sealed class Budget
    {
        public int Left = MaxExpansions;
    }
}
