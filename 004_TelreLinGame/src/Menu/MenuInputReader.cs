using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Rendering;

namespace TelreLin.Game.Menu;

/// <summary>
/// The tome's reading of the pilgrim's hand. A <see cref="TomeMenu"/>
/// asks for no more than the <see cref="MenuInput"/> this yields, so
/// the same page answers a mouse and a thumbstick alike.
/// </summary>
public sealed class MenuInputReader
{
	/// <summary>Seconds between successive holds of a key.</summary>
	public const float Repeat = .25f;

	/// <summary>How far a thumbstick must lean to count as a press.</summary>
	public const float StickDead = .5f;

	/// <summary>
	/// The previous frame's reading; every press, click, move and wheel step is found by comparing
	/// against it.
	/// </summary>
	InputState last;
	(int, int) held;
	float wait;

	/// <summary>
	/// How a window point is found as a page-pixel for this frame; left
	/// unset the reader keeps the stock art's layout
	/// (<see cref="MenuPicture.ToPage"/>).
	/// </summary>
	public System.Func<Point, Point, Vector2?>? Picking { get; set; }

	/// <summary>Gathers one frame's reading of the keyboard, mouse and pad.</summary>
	public MenuInput Read(InputState input, float dt)
	{
		// Taken before last is replaced, so the comparison uses the prior frame even on the
		// inactive return below.
		var before = last;
		last = input;
		// After the window loses focus, both this frame and the next give nothing. Clearing held
		// makes any lean still kept on return count as a fresh step.
		if (!input.IsActive || !before.IsActive)
		{
			held = (0, 0);
			return MenuInput.None;
		}

		var keys = input.Keyboard;
		KeyboardState was = before.Keyboard;
		bool Pressed(Keys key) => keys.IsKeyDown(key) && !was.IsKeyDown(key);
		bool Pad(Buttons button) =>
			input.Pad.IsButtonDown(button) && !before.Pad.IsButtonDown(button);

		Vector2 leans = input.Pad.ThumbSticks.Left;
		// Down wins over up, and right over left below, when both are held.
		int turns = keys.IsKeyDown(Keys.Down) ||
			input.Pad.IsButtonDown(Buttons.DPadDown) || leans.Y < -StickDead ? 1 :
			keys.IsKeyDown(Keys.Up) ||
			input.Pad.IsButtonDown(Buttons.DPadUp) || leans.Y > StickDead ? -1 : 0;
		int turns2 = keys.IsKeyDown(Keys.Right) ||
			input.Pad.IsButtonDown(Buttons.DPadRight) || leans.X > StickDead ? 1 :
			keys.IsKeyDown(Keys.Left) ||
			input.Pad.IsButtonDown(Buttons.DPadLeft) || leans.X < -StickDead ? -1 : 0;
		int vertical = 0, horizontal = 0;
		// A new lean is a step of its own; a held one repeats.
		if ((turns, turns2) != held)
			(held, wait, vertical, horizontal) = ((turns, turns2), Repeat, turns, turns2);
		else if ((turns, turns2) != (0, 0))
		{
			wait -= dt;
			if (wait <= 0f)
				(wait, (vertical, horizontal)) = (Repeat, (turns, turns2));
		}

		var at = new Point(input.Mouse.X, input.Mouse.Y);
		// A zero-sized window yields no page point at all.
		Vector2? page = input.Screen is { X: > 0, Y: > 0 }
			? Picking is { } pick ? pick(at, input.Screen) : MenuPicture.ToPage(at, input.Screen.X, input.Screen.Y)
			: null;
		return new MenuInput(
			page,
			at,
			at != new Point(before.Mouse.X, before.Mouse.Y),
			input.Mouse.LeftButton == ButtonState.Released &&
				before.Mouse.LeftButton == ButtonState.Pressed,
			vertical,
			horizontal,
			Pressed(Keys.Enter) || Pressed(Keys.Space) || Pad(Buttons.A),
			Pressed(Keys.Escape) || Pressed(Keys.Back) || Pad(Buttons.B),
			Pressed(Keys.Delete),
			Math.Sign(input.Mouse.ScrollWheelValue - before.Mouse.ScrollWheelValue),
			Pad(Buttons.Start));
	}
}
