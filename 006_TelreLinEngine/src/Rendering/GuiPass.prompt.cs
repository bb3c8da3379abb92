using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Text;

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

	/// <summary>
	///   Draws the prompt to press a button: the strip, the button's glyph in its cap and the
	///   text after it. A keyboard prompt hangs off the mouse, a pad prompt off the avatar.
	/// </summary>
	private void DrawPrompt(GraphicsDevice device, PromptPicture shown, Matrix viewProjection, int width,
		int height)
	{
		if (shown.Alpha <= 0 || string.IsNullOrEmpty(shown.Text))
		{
			return;
		}

		// Only a mouse prompt carries a screen point; the pad's avatar is projected, and one
		// behind the camera gets no prompt.
		Vector2 anchor;
		if (shown.Mouse is { } mouse)
		{
			anchor = mouse;
		}
		else if (shown.Avatar is { } avatar && InFront(avatar, viewProjection))
		{
			anchor = Project(avatar, viewProjection, width, height);
		}
		else
		{
			return;
		}

		var pad = shown.Mouse is null;
		var font = Fonts[TutorialFont];
		var (textWidth, _) = font.Metrics.Measure(shown.Text);
		var corner = PromptCorner(anchor);

		var parameters = new FnaEffectParameters(prompt.Effect);
		parameters.SetValue("ScreenSize", new Vector2(width, height));
		parameters.SetValue("Position", corner);
		parameters.SetValue("Width", PromptWidth(textWidth, pad));
		parameters.SetValue("Scale", 1f);
		parameters.SetValue("Color", new Vector4(1, 1, 1, shown.Alpha));
		parameters.SetValue("Texture", pad ? padPrompt : keyboardPrompt);
		foreach (var pass in prompt.Effect.CurrentTechnique.Passes)
		{
			pass.Apply();
			// Eight strip vertices make six triangles.
			device.DrawUserPrimitives(PrimitiveType.TriangleStrip, PromptStrip, 0, PromptStrip.Length - 2);
		}

		// The cap is the strip's first 32 points; the glyph is centred in it and the text starts
		// after it, both centred down the strip's 32 point height.
		var middle = corner.Y + 16 - font.Metrics.LineHeight / 2f;
		if (shown.Button is { } button)
		{
			var glow = new Vector4(shown.ButtonIntensity, shown.ButtonIntensity, shown.ButtonIntensity, shown.Alpha);
			Text.Draw(device, font, LetterText(button), Vector4.One, new Vector2(corner.X + 16, middle), 1,
				int.MaxValue, width, height, TextAlignment.Center, glow);
		}

		Text.Draw(device, font, shown.Text, Vector4.One, new Vector2(corner.X + 32, middle), 1, int.MaxValue,
			width, height, TextAlignment.Left, new Vector4(1, 1, 1, shown.Alpha));
	}
}
