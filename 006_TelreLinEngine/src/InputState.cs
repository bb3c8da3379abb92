using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Engine;

/// <summary>
/// One reading of the player's devices, taken on the game thread and handed to
/// the simulation through <see cref="IGameHost.Input"/>.
/// </summary>
/// <remarks>
/// The default value reads as an inactive window with nothing held, which is
/// what a simulation compares its first reading against.
/// </remarks>
/// <param name="IsActive">Whether the window has the focus; input counts only then.</param>
/// <param name="Keyboard">The keyboard.</param>
/// <param name="Mouse">The mouse, its position in window pixels.</param>
/// <param name="Pad">The first game pad.</param>
/// <param name="Screen">The window's size in pixels, which the mouse position is relative to.</param>
public readonly record struct InputState(
    bool IsActive, KeyboardState Keyboard, MouseState Mouse, GamePadState Pad, Point Screen);
