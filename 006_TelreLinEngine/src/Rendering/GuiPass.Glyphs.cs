namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's prompt glyphs and tutorial text settings.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>
	/// The gamepad X button's glyph, alongside PadBGlyph.
	/// </summary>
	public const char PadXGlyph = '\u0326';

	/// <summary>The space bar's glyph.</summary>
	public const char SpaceBarGlyph = '\u032A';

	/// <summary>The tutorial font.</summary>
	public const string TutorialFont = "Maiandra14";

	/// <summary>Where tutorial texts wrap.</summary>
	public const int TutorialWrap = 300;
}
