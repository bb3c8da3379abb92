using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Text;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass's per frame queue HUD drawing.
/// </summary>
public sealed partial class GuiPass
{
	/// <summary>
	/// An element icon's atlas cell: 50 wide and 49 high, matching IconCell's default row pitch.
	/// </summary>
	public const float IconCellWidth = IconSize * 2;
	public const float IconCellHeight = 49;

	/// <summary>Where the icon cells start down the HUD atlas.</summary>
	public const float IconRows = 156;

	private void DrawQueues(GraphicsDevice device, IReadOnlyList<QueuePicture> queues,
		Matrix viewProjection, int width, int height)
	{
		foreach (var queue in queues)
		{
			if (!InFront(queue.Feet, viewProjection))
			{
				continue;
			}

			// Each queue draws separately: its name first, then its sprites over it.
			var anchor = Project(queue.Feet, viewProjection, width, height);
			sprites.Clear();
			Queue(queue, anchor, hud.Width, hud.Height, sprites);
			// A queue with nothing to show gets no name either.
			if (sprites.Count == 0)
			{
				continue;
			}

			var name = queue.MagickName;
			if (name is { Length: > 0 } && queue.MagickAlpha > 0)
			{
				Text.Draw(device, Fonts[TutorialFont], name, new Vector4(1, 1, 1, queue.MagickAlpha),
					anchor + new Vector2(0, MagickNameDrop), 1, int.MaxValue, width, height,
					TextAlignment.Center);
			}

			Text.DrawSprites(device, hud, sprites, width, height);
		}
	}

	/// <summary>Whether a world point stands in front of the camera's own plane.</summary>
	private static bool InFront(Vector3 at, Matrix viewProjection) =>
		Vector4.Transform(new Vector4(at, 1), viewProjection).W > 0;
}
