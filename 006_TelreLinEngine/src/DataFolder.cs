namespace TelreLin.Engine;

/// <summary>
/// Where TelreLin keeps what it writes for the player: settings, campaign saves and logs. It is the
/// user's local application data folder (on Linux <c>$XDG_DATA_HOME</c>, else <c>~/.local/share</c>)
/// with a folder of TelreLin's own in it, so nothing is written beside Magicka's files.
/// </summary>
public static class DataFolder
{
    /// <summary>The folder itself; it is not created until something is saved in it.</summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                               Environment.SpecialFolderOption.DoNotVerify), "TelreLin");

    /// <summary>The path of <paramref name="name"/> (a file or a folder) in the data folder.</summary>
    public static string Of(string name) => Path.Combine(Root, name);
}
