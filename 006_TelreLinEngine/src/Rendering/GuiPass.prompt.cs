using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's button prompts.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>The gamepad's prompt button.</summary>
	public const string PadPrompt = "UI/HUD/NotifierButton";

	public const string KeyboardPrompt = "UI/HUD/NotifierButton_Keyboard";

	/// <summary>The gamepad B button's glyph.</summary>
	public const char PadBGlyph = '\u0325';

	private readonly GameEffect prompt;
	private readonly Texture2D padPrompt;
	private readonly Texture2D keyboardPrompt;

	/// <summary>
	/// Built once and shared by all prompts.
	/// </summary>
	private static readonly VertexPositionTexture[] PromptStrip = Strip();

	/// <summary>A prompt's strip: four columns of vertices along its length, top and bottom.</summary>
	public static VertexPositionTexture[] Strip()
	{
		// Columns at 0, 32, 48 and 64, with u at 0, 0.5, 0.75 and 1, so the first 32 points take
		// half the texture. Every column has a top and a bottom vertex, 32 apart.
		float[] x = { 0, 32, 48, BarLength };
		float[] u = { 0, 0.5f, 0.75f, 1 };
		return Enumerable.Range(0, 4).SelectMany(i => new[]
		{
			new VertexPositionTexture(new Vector3(x[i], 0, 0), new Vector2(u[i], 0)),
			new VertexPositionTexture(new Vector3(x[i], 32, 0), new Vector2(u[i], 1))
		}).ToArray();
	}
}
