using Microsoft.Xna.Framework.Input;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>PadBinding.cs</c>. What pad input a function is read off.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Index"/> names the stick axis (0 and 1 the left stick's X and Y, 2 and 3 the right stick's), the trigger (0 the
/// left, 1 the right) or the <see cref="Buttons"/> value. The <see cref="PadInput.PositiveStick"/> and the
/// <see cref="PadInput.NegativeStick"/> are an axis's right and left (or up and down) half.
/// </para>
/// </remarks>
/// <param name="Input">Which pad input the function is read off.</param>
/// <param name="Index">The stick axis, the trigger, or the button.</param>
public readonly record struct PadBinding(PadInput Input, int Index)
{
    /// <summary>
    /// The binding of a <see cref="PadInput.Button"/> input.
    /// </summary>
    /// <param name="button">The button read.</param>
    /// <returns>The binding.</returns>
    public static PadBinding Of(Buttons button) => new(PadInput.Button, (int)button);
}
