// A stand-in for FNA (the XNA 4.0 framework): the game's clock as Update and Draw see it.
namespace Microsoft.Xna.Framework;

/// <summary>
/// The time handed to <see cref="Game.Update"/> and <see cref="Game.Draw"/>. The project keeps its own
/// clock and reads nothing from it, so the stand-in carries no times.
/// </summary>
public class GameTime
{
}
