using TelreLin.Content.Xnb;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Magicka's .mglvl reader, by the XNB reader name its manifests carry.
/// </summary>
internal static class MagickaReaders
{
    /// <summary>
    /// The index initializer replaces any template entry of the same name instead of throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, XnbTypeReaderFunc> All { get; } = new Dictionary<string, XnbTypeReaderFunc>(TemplateReaders.All)
    {
        ["LevelModelReader"] = LevelModelReader.Read,
    };
}
