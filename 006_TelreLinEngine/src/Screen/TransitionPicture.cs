using System.Numerics;

namespace TelreLin.Engine.Screen;

/// <summary>
/// An active transition between the game and the menu, together
/// with its current amount. This is what the renderer needs.
/// </summary>
public readonly record struct TransitionPicture(
    TransitionKind Kind, float Amount, Vector3 Colour)
{
    /// <summary>
    /// No transition at all.
    /// </summary>
    public static TransitionPicture None => default;
}
