using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Engine.Input;

/// <summary>A control, bound to a keyboard key or a mouse button.</summary>
public readonly record struct ControlBinding(Keys Key, MouseButton Mouse) {
    /// <summary>Bound to a keyboard key.</summary>
    /// <param name="key">that key</param>
    /// <returns>the binding</returns>
    public static ControlBinding Of(Keys key) {
        return new ControlBinding(key, MouseButton.Invalid);
    }

    /// <summary>Bound to a mouse button.</summary>
    /// <param name="button">that button</param>
    /// <returns>the binding</returns>
    public static ControlBinding Of(MouseButton button) {
        return new ControlBinding(Keys.None, button);
    }

    /// <summary>Bound to a mouse button?</summary>
    [JsonIgnore]
    public bool IsMouse => Mouse != MouseButton.Invalid;

    /// <summary>Bound to anything at all?</summary>
    [JsonIgnore]
    public bool IsBound => IsMouse || Key != Keys.None;
}

/// <summary>Which control is bound to what key.</summary>
public sealed class ControlBindings {
    /// <summary>
    /// Enums are written by name; numbers still read back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Indexed by the enum's numeric value, so its values must run from zero with no gaps.
    /// </summary>
    readonly ControlBinding[] bindings =
        new ControlBinding[Enum.GetValues<KeyboardBindings>().Length];

    /// <summary>Bindings the player starts with.</summary>
    public static IReadOnlyDictionary<KeyboardBindings, ControlBinding> Defaults { get; } =
        new Dictionary<KeyboardBindings, ControlBinding> {
            [KeyboardBindings.Water] = ControlBinding.Of(Keys.Q),
            [KeyboardBindings.Life] = ControlBinding.Of(Keys.W),
            [KeyboardBindings.Shield] = ControlBinding.Of(Keys.E),
            [KeyboardBindings.Cold] = ControlBinding.Of(Keys.R),
            [KeyboardBindings.Lightning] = ControlBinding.Of(Keys.A),
            [KeyboardBindings.Arcane] = ControlBinding.Of(Keys.S),
            [KeyboardBindings.Earth] = ControlBinding.Of(Keys.D),
            [KeyboardBindings.Fire] = ControlBinding.Of(Keys.F),
            [KeyboardBindings.Cast] = ControlBinding.Of(MouseButton.Right),
            [KeyboardBindings.CastSelf] = ControlBinding.Of(MouseButton.Middle),
            [KeyboardBindings.Boost] = ControlBinding.Of(Keys.Space),
            [KeyboardBindings.Move] = ControlBinding.Of(MouseButton.Left),
            [KeyboardBindings.Block] = ControlBinding.Of(Keys.LeftControl),
            [KeyboardBindings.Shift] = ControlBinding.Of(Keys.LeftShift),
            [KeyboardBindings.Inventory] = ControlBinding.Of(Keys.Tab),
            [KeyboardBindings.PrevMagick] = ControlBinding.Of(MouseButton.X1),
            [KeyboardBindings.NextMagick] = ControlBinding.Of(MouseButton.X2),
        };

    /// <summary>Bindings with the defaults in place.</summary>
    public ControlBindings() {
        // A function missing from Defaults starts as default(ControlBinding).
        foreach ((KeyboardBindings function, ControlBinding binding) in Defaults)
            bindings[(int)function] = binding;
    }

    /// <summary>The control a function is currently bound to.</summary>
    /// <param name="function">the function</param>
    /// <returns>its binding</returns>
    public ControlBinding this[KeyboardBindings function] {
        get {
            return bindings[Index(function)];
        }
    }

    /// <summary>Binds a function to a control. A control bound to something is
    /// bound to nothing else.<br/>Escape is the menu's to own, and the Windows
    /// and menu keys are the system's.</summary>
    /// <param name="function">the function</param>
    /// <param name="binding">what to bind it to</param>
    /// <returns>false when the binding is unbound or reserved</returns>
    public bool Set(KeyboardBindings function, ControlBinding binding) {
        int target = Index(function);
        // A mouse binding carries Keys.None, so it passes these checks. The Keys range covers
        // LeftWindows, RightWindows and Apps.
        if (!binding.IsBound || binding.Key == Keys.Escape
                || binding.Key is >= Keys.LeftWindows and <= Keys.Apps)
            return false;

        // Equality compares both Key and Mouse, so only the exact same control is taken away. The
        // target's own entry may be cleared here too, which is why the new binding is written
        // after this loop.
        for (int i = 0; i < bindings.Length; i++)
            if (bindings[i] == binding)
                bindings[i] = default;

        bindings[target] = binding;
        return true;
    }

    /// <summary>The whole table, for the settings file.</summary>
    /// <returns>that table as json</returns>
    public string Save() {
        // Every function is written, including those a rebind has cleared, so a reload keeps them
        // cleared.
        Dictionary<KeyboardBindings, ControlBinding> table = Enum.GetValues<KeyboardBindings>()
            .ToDictionary(function => function, function => bindings[(int)function]);
        return JsonSerializer.Serialize(table, Json);
    }

    /// <summary>Reads a table back. Controls it names nothing of stay at their
    /// defaults.</summary>
    /// <param name="json">the table</param>
    /// <returns>the bindings it names</returns>
    public static ControlBindings Load(string json) {
        ArgumentNullException.ThrowIfNull(json);

        // Starts from the defaults, so anything the file leaves out keeps its default.
        ControlBindings bindings = new();
        Dictionary<KeyboardBindings, ControlBinding>? table;
        try {
            table = JsonSerializer.Deserialize<Dictionary<KeyboardBindings, ControlBinding>>(
                json, Json);
        } catch (JsonException ex) {
            // Callers catch one exception type for any unreadable file; the parser's message and
            // exception are kept.
            throw new InvalidDataException("the controls file does not read: " + ex.Message, ex);
        }

        // Entries go through Set in the order read. If the file names one control twice, the later
        // function keeps it and the earlier is cleared. An entry that takes a default control
        // leaves that control's default owner unbound unless the file names it too. Entries Set
        // refuses, being unbound or reserved, leave their function at its default. A file reading
        // "null" gives the defaults.
        foreach ((KeyboardBindings function, ControlBinding binding) in table
                ?? new Dictionary<KeyboardBindings, ControlBinding>()) {
            // numbers read as any value; a handwritten file gets a complaint,
            // not a silent default
            if (!Enum.IsDefined(function) || !Enum.IsDefined(binding.Mouse))
                throw new InvalidDataException(
                    $"the controls file names no control \"{function}\" or no mouse button \"{binding.Mouse}\"");

            bindings.Set(function, binding);
        }
        return bindings;
    }

    static int Index(KeyboardBindings function) {
        if (!Enum.IsDefined(function))
            throw new ArgumentOutOfRangeException(nameof(function), function, "not a control");
        return (int)function;
    }
}

/// <summary>Keyboard and mouse, this frame and the one gone.</summary>
/// <param name="Keyboard">this frame's keyboard</param>
/// <param name="Mouse">this frame's mouse</param>
/// <param name="LastKeyboard">last frame's keyboard</param>
/// <param name="LastMouse">last frame's mouse</param>
public readonly record struct ControlFrame(
    KeyboardState Keyboard, MouseState Mouse,
    KeyboardState LastKeyboard, MouseState LastMouse) {
    /// <summary>Held down this frame?</summary>
    /// <param name="binding">the control</param>
    /// <returns>true when held</returns>
    public bool IsDown(ControlBinding binding) {
        // An unbound binding is never held.
        return binding.IsMouse ? Down(Mouse, binding.Mouse)
            : binding.Key != Keys.None && Keyboard.IsKeyDown(binding.Key);
    }

    /// <summary>Held down last frame?</summary>
    /// <param name="binding">the control</param>
    /// <returns>true when held</returns>
    public bool WasDown(ControlBinding binding) {
        return binding.IsMouse ? Down(LastMouse, binding.Mouse)
            : binding.Key != Keys.None && LastKeyboard.IsKeyDown(binding.Key);
    }

    /// <summary>Pressed this frame? A scroll has no hold: any turn of the wheel
    /// its way this frame counts as one press.</summary>
    /// <param name="binding">the control</param>
    /// <returns>true on a fresh press</returns>
    public bool IsPressed(ControlBinding binding) {
        // ScrollWheelValue is a running total, so any change from last frame is a press: 120 to
        // 240 is a ScrollUp.
        return binding.Mouse switch {
            MouseButton.ScrollUp => Mouse.ScrollWheelValue > LastMouse.ScrollWheelValue,
            MouseButton.ScrollDown => Mouse.ScrollWheelValue < LastMouse.ScrollWheelValue,
            _ => IsDown(binding) && !WasDown(binding),
        };
    }

    /// <summary>Just let go of this frame?</summary>
    /// <param name="binding">the control</param>
    /// <returns>true on a fresh release</returns>
    public bool IsReleased(ControlBinding binding) {
        // A wheel binding is never down, so it is never released either.
        return !IsDown(binding) && WasDown(binding);
    }

    static bool Down(MouseState mouse, MouseButton button) {
        return button switch {
            MouseButton.Left => mouse.LeftButton == ButtonState.Pressed,
            MouseButton.Middle => mouse.MiddleButton == ButtonState.Pressed,
            MouseButton.Right => mouse.RightButton == ButtonState.Pressed,
            MouseButton.X1 => mouse.XButton1 == ButtonState.Pressed,
            MouseButton.X2 => mouse.XButton2 == ButtonState.Pressed,
            _ => false, // no wheel has a hold
        };
    }
}
