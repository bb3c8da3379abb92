using System.Globalization;

namespace TelreLin.Engine.Characters;

public static partial class ItemTemplates
{
    /// <summary>
    /// The particle sprite a gun's tracer is drawn with: the item file gives its
    /// index as text; none, or text that is no index, is -1, which draws no tracer.
    /// </summary>
    static int Sprite(string? sprite) =>
        int.TryParse(sprite, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && index >= 0 ? index : -1;
}
