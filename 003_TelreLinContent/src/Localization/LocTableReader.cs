using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace TelreLin.Content.Localization;

/// <summary>
/// Reads a spreadsheet-style XML string table: every row of every worksheet whose first cell is a
/// '#' key and whose second cell is not empty becomes an entry.
/// </summary>
public static class LocTableReader
{
    public static IReadOnlyList<LocEntry> Read(Stream stream)
    {
        XmlNode workbook = Children(LegacyXml.Load(stream, "string table"), "Workbook").FirstOrDefault()
            ?? throw new InvalidDataException("no Workbook element in the string table");

        var entries = new List<LocEntry>();
        var rows = Children(workbook, "Worksheet")
            .SelectMany(w => Children(w, "Table"))
            .SelectMany(t => Children(t, "Row"));
        foreach (XmlNode row in rows)
        {
            // A row needs a key cell and a text cell. Any further cells are ignored.
            if (row.ChildNodes.Count < 2) continue;

            // Cells are taken by their position among the row's child nodes.
            string key = row.ChildNodes[0].InnerText;
            string text = row.ChildNodes[1].InnerText;
            // A row with empty text gives no entry, so its key reads as not found.
            if (key.StartsWith('#') && text.Length > 0)
            {
                entries.Add(new LocEntry(key, text));
            }
        }

        return entries;
    }

    private static IEnumerable<XmlNode> Children(XmlNode parent, string name) => LegacyXml.Children(parent, name);
}
