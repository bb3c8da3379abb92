// A stand-in for FNA (the XNA 4.0 framework): the buttons held on a game pad.
namespace Microsoft.Xna.Framework.Input;

/// <summary>The set of buttons held on a game pad at one moment, compared as a whole.</summary>
public readonly struct GamePadButtons : IEquatable<GamePadButtons>
{
    /// <summary>The buttons held, one bit each.</summary>
    internal readonly Buttons Held;

    /// <summary>A set with <paramref name="buttons"/> held.</summary>
    public GamePadButtons(Buttons buttons) => Held = buttons;

    /// <summary>Whether both sets hold the same buttons.</summary>
    public bool Equals(GamePadButtons other) => Held == other.Held;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is GamePadButtons other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => Held.GetHashCode();

    /// <summary>Whether both sets hold the same buttons.</summary>
    public static bool operator ==(GamePadButtons left, GamePadButtons right) => left.Equals(right);

    /// <summary>Whether a button is held in one set and not the other.</summary>
    public static bool operator !=(GamePadButtons left, GamePadButtons right) => !left.Equals(right);
}
