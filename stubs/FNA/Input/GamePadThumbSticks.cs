// A stand-in for FNA (the XNA 4.0 framework): a game pad's two sticks.
namespace Microsoft.Xna.Framework.Input;

/// <summary>Where a game pad's sticks point: each axis -1 to 1, X to the right and Y up (XNA's way).</summary>
public readonly struct GamePadThumbSticks
{
    /// <summary>The sticks at the given positions, each axis clamped to -1..1.</summary>
    public GamePadThumbSticks(Vector2 leftPosition, Vector2 rightPosition)
    {
        Left = new Vector2(Math.Clamp(leftPosition.X, -1f, 1f), Math.Clamp(leftPosition.Y, -1f, 1f));
        Right = new Vector2(Math.Clamp(rightPosition.X, -1f, 1f), Math.Clamp(rightPosition.Y, -1f, 1f));
    }

    /// <summary>The left stick.</summary>
    public Vector2 Left { get; }

    /// <summary>The right stick.</summary>
    public Vector2 Right { get; }
}
