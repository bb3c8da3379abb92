using System;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>PadBindings.cs</c>. What pad input every <see cref="ControllerFunction"/> is read off, each of them rebindable.
/// </summary>
public sealed class PadBindings
{
    /// <summary>
    /// The value a stick half or a trigger counts as held from; a button is held at any press.
    /// </summary>
    public const float Held = 0.5f;

    /// <summary>
    /// Indexed by (int)ControllerFunction, so the entries must follow the enum's order and cover
    /// every defined value. The indexer checks only Enum.IsDefined. One button may serve several
    /// functions, as A, B and Y do here.
    /// </summary>
    private readonly PadBinding[] bindings =
    [
        new(PadInput.PositiveStick, 0), new(PadInput.PositiveStick, 1), new(PadInput.NegativeStick, 0), new(PadInput.NegativeStick, 1), // the left stick's four halves
        PadBinding.Of(Buttons.A), PadBinding.Of(Buttons.B),
        new(PadInput.PositiveStick, 2), new(PadInput.PositiveStick, 3), new(PadInput.NegativeStick, 2), new(PadInput.NegativeStick, 3),
        PadBinding.Of(Buttons.DPadDown), PadBinding.Of(Buttons.DPadUp),
        PadBinding.Of(Buttons.A), PadBinding.Of(Buttons.Y), PadBinding.Of(Buttons.RightShoulder), PadBinding.Of(Buttons.X), PadBinding.Of(Buttons.B),
        new(PadInput.Trigger, 1), new(PadInput.Trigger, 0), PadBinding.Of(Buttons.Y), PadBinding.Of(Buttons.B),
        PadBinding.Of(Buttons.Start), PadBinding.Of(Buttons.Back), PadBinding.Of(Buttons.RightStick),
    ];

    /// <summary>
    /// What the function is read off.
    /// </summary>
    public PadBinding this[ControllerFunction function] =>
        Enum.IsDefined(function) ? bindings[(int)function] :
            throw new ArgumentOutOfRangeException(nameof(function), function, "not a pad control");

    /// <summary>
    /// Binds a function to an input.
    /// </summary>
    public void Set(ControllerFunction function, PadBinding binding)
    {
        (Enum.IsDefined(function) ? bindings : throw new ArgumentOutOfRangeException(nameof(function), function, "not a pad control"))[(int)function] = binding;
    }

    /// <summary>
    /// The value an input reads in a pad's state, 0 to 1 — the button's press, the trigger's depth, or the stick half's lean.
    /// </summary>
    /// <param name="binding">The input read.</param>
    /// <param name="pad">The state read.</param>
    /// <returns>The value.</returns>
    public static float Value(PadBinding binding, GamePadState pad) => binding.Input switch
    {
        PadInput.Button => pad.IsButtonDown((Buttons)binding.Index) ? 1f : 0f,
        PadInput.Trigger => binding.Index is 0 ? pad.Triggers.Left : binding.Index is 1 ? pad.Triggers.Right : 0f,
        PadInput.PositiveStick => MathF.Max(Axis(pad, binding.Index), 0f),
        PadInput.NegativeStick => MathF.Max(-Axis(pad, binding.Index), 0f),
        _ => 0f,
    };

    /// <summary>
    /// True when an input reads held in a pad's state — a button at any press, a stick half or a trigger at
    /// <see cref="Held"/> or beyond.
    /// </summary>
    public static bool IsDown(PadBinding binding, GamePadState pad) => binding.Input is PadInput.Button
        ? Value(binding, pad) > 0f
        : Value(binding, pad) >= Held;

    /// <summary>
    /// An index outside 0 to 3 reads 0, so such a stick binding never reads held. Each half keeps
    /// one sign. X at -0.7 reads 0.7 on the negative half, which is held since it reaches Held, and
    /// 0 on the positive half.
    /// </summary>
    private static float Axis(GamePadState pad, int index) => index switch
    {
        0 => pad.ThumbSticks.Left.X,
        1 => pad.ThumbSticks.Left.Y,
        2 => pad.ThumbSticks.Right.X,
        3 => pad.ThumbSticks.Right.Y,
        _ => 0f,
    };
}
