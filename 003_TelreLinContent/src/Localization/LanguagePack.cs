/*
 * Discovers which languages ship string tables under Languages/ and builds one StringTable from
 * every table of a chosen language. Load calls Available first, resolves the language
 * case-insensitively with English as the fallback, then reads each table file in that directory
 * through LocTableReader and merges all entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelreLin.Content.Localization;

/// <summary>
/// Finds the string tables shipped per language under the languages directory and loads one
/// language, falling back to English when the requested one is missing.
/// </summary>
public static class LanguagePack
{
    public const string Fallback = "eng";

    private const string LanguagesDirectory = "Languages";
    private const string Suffix = ".loctable.xml";

    public static IReadOnlyList<string> Available(ContentFileSystem files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Only paths of exactly three segments count, e.g. Languages/eng/menu.loctable.xml yields
        // eng; files directly under Languages/ or in deeper subdirectories are ignored.
        return files.ListFiles(LanguagesDirectory, true)
            .Select(path => path.Split('/'))
            .Where(segments => segments.Length == 3 && IsTable(segments[2]))
            .Select(segments => segments[1])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static StringTable Load(ContentFileSystem files, string language)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(language);

        var available = Available(files);
        // The directory name is taken as listed rather than as requested, so a request for "ENG"
        // builds its path with the listing's spelling.
        string pack = available.FirstOrDefault(l => l.Equals(language, StringComparison.OrdinalIgnoreCase))
            ?? available.FirstOrDefault(l => l.Equals(Fallback, StringComparison.OrdinalIgnoreCase))
            ?? throw new DirectoryNotFoundException($"no string tables for {language} or {Fallback} under {LanguagesDirectory}/");

        var entries = new List<LocEntry>();
        foreach (string path in files.ListFiles(LanguagesDirectory + "/" + pack, false).Where(IsTable))
        {
            try
            {
                using var stream = new MemoryStream(files.ReadAllBytes(path));
                entries.AddRange(LocTableReader.Read(stream));
            }
            catch (InvalidDataException e)
            {
                // Prefixes the failing file's path so a malformed table can be found; other
                // exception types pass through unwrapped.
                throw new InvalidDataException(path + ": " + e.Message, e);
            }
        }

        // Create keeps the last text for a repeated hashed key, so the order in which files are
        // listed decides duplicates.
        return StringTable.Create(entries);
    }

    private static bool IsTable(string path) => path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
}
