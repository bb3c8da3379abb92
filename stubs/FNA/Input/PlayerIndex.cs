// A stand-in for FNA (the XNA 4.0 framework): which player's game pad.
namespace Microsoft.Xna.Framework;

/// <summary>One of the four game pads, in the order they were connected.</summary>
public enum PlayerIndex
{
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3,
}
