using Microsoft.Xna.Framework;

namespace TelreLin.Game.Menu;

/// <summary>
/// One frame of menu input: where the pointer is on the page and the screen, and
/// what was pressed or moved.
/// </summary>
public record struct MenuInput(Vector2? Page, Point Screen, bool Moved, bool Click,
    int Vertical, int Horizontal, bool Accept, bool Back, bool Delete, int Wheel, bool Start = false)
{
    /// <summary>Nothing pending.</summary>
    public static MenuInput None => default;
}
