// A stand-in for FNA (the XNA 4.0 framework): a game pad's two triggers.
namespace Microsoft.Xna.Framework.Input;

/// <summary>How far a game pad's triggers are pulled: 0 at rest to 1 pulled fully.</summary>
public readonly struct GamePadTriggers
{
    /// <summary>The triggers at the given travel, each clamped to 0..1.</summary>
    public GamePadTriggers(float leftTrigger, float rightTrigger)
    {
        Left = Math.Clamp(leftTrigger, 0f, 1f);
        Right = Math.Clamp(rightTrigger, 0f, 1f);
    }

    /// <summary>The left trigger.</summary>
    public float Left { get; }

    /// <summary>The right trigger.</summary>
    public float Right { get; }
}
