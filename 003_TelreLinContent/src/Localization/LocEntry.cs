namespace TelreLin.Content.Localization;

/// <summary>
/// One row of a string table: a key starting with '#' and its text.
/// </summary>
public sealed record LocEntry(string Key, string Text);
