using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's dialog board and its font atlases.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>Each bitmap font this pass reads, per language.</summary>
	public static readonly string[] FontNames = { "Maiandra14", "Maiandra16", "Maiandra18" };

	/// <summary>The first sheet of magick pictures.</summary>
	public const string MagicksAtlas = "UI/Menu/Magicks";

	/// <summary>The second sheet of magick pictures.</summary>
	public const string MagicksAtlas2 = "UI/Menu/Magicks_2";

	/// <summary>The speech boxes' ink.</summary>
	public static readonly Vector4 DialogColour = new(0.7037f, 0.5576f, 0.3202f, 1);
}
