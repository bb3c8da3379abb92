// A stand-in for FNA (the XNA 4.0 framework): the game pads, fed by SDL3's game pad events.
using SDL3;

namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// Up to four game pads, given to players in the order they were connected. The <see cref="Game"/>
/// loop hands this SDL's game pad events as it pumps them (SDL announces the pads already plugged in
/// as it starts); <see cref="GetState"/> may be called from any thread.
/// </summary>
public static class GamePad
{
    /// <summary>Stick travel below this fraction reads as centred, each axis on its own, as XNA's
    /// default (independent axes) dead zone does.</summary>
    private const float StickDeadZone = 0.24f;

    /// <summary>Trigger travel past this fraction holds the trigger's button (XNA's threshold, 30 of 255).</summary>
    private const float TriggerThreshold = 30f / 255f;

    /// <summary>A stick pushed past this fraction holds its direction's button.</summary>
    private const float StickThreshold = 0.5f;

    private static readonly object Gate = new();
    private static readonly Pad?[] Pads = new Pad?[4];

    /// <summary>The pad of <paramref name="playerIndex"/> now; a default (not connected) state when there is none.</summary>
    public static GamePadState GetState(PlayerIndex playerIndex)
    {
        lock (Gate)
        {
            Pad? pad = (int)playerIndex is >= 0 and < 4 ? Pads[(int)playerIndex] : null;
            return pad?.State() ?? default;
        }
    }

    /// <summary>Takes in a pad arriving or leaving, or a button or axis of one; other events are not the pads'.</summary>
    internal static void Handle(in SDL.SDL_Event e)
    {
        lock (Gate)
        {
            switch ((SDL.SDL_EventType)e.type)
            {
                case SDL.SDL_EventType.SDL_EVENT_GAMEPAD_ADDED:
                    uint added = e.gdevice.which;
                    int free = Array.FindIndex(Pads, p => p is null);
                    // A fifth pad has no player and is not opened.
                    if (free >= 0 && Find(added) is null
                        && SDL.SDL_OpenGamepad(added) is var handle && handle != IntPtr.Zero)
                    {
                        Pads[free] = new Pad(added, handle);
                    }

                    break;
                case SDL.SDL_EventType.SDL_EVENT_GAMEPAD_REMOVED:
                    for (int i = 0; i < Pads.Length; i++)
                    {
                        if (Pads[i] is { } gone && gone.Id == e.gdevice.which)
                        {
                            SDL.SDL_CloseGamepad(gone.Handle);
                            Pads[i] = null;
                        }
                    }

                    break;
                case SDL.SDL_EventType.SDL_EVENT_GAMEPAD_BUTTON_DOWN:
                case SDL.SDL_EventType.SDL_EVENT_GAMEPAD_BUTTON_UP:
                    if (Find(e.gbutton.which) is { } pressed)
                    {
                        Buttons button = FromSdl((SDL.SDL_GamepadButton)e.gbutton.button);
                        pressed.Held = e.gbutton.down != 0 ? pressed.Held | button : pressed.Held & ~button;
                    }

                    break;
                case SDL.SDL_EventType.SDL_EVENT_GAMEPAD_AXIS_MOTION:
                    if (Find(e.gaxis.which) is { } moved && e.gaxis.axis < moved.Axes.Length)
                    {
                        // Sticks run -32768..32767, triggers 0..32767.
                        moved.Axes[e.gaxis.axis] = Math.Max(e.gaxis.value / 32767f, -1f);
                    }

                    break;
            }
        }
    }

    /// <summary>The opened pad with SDL's instance id <paramref name="id"/>, if any.</summary>
    private static Pad? Find(uint id) => Array.Find(Pads, p => p?.Id == id);

    /// <summary>The XNA button at the place of an SDL button (south is A, east B, west X, north Y).</summary>
    private static Buttons FromSdl(SDL.SDL_GamepadButton button) => button switch
    {
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_SOUTH => Buttons.A,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_EAST => Buttons.B,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_WEST => Buttons.X,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_NORTH => Buttons.Y,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_BACK => Buttons.Back,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_GUIDE => Buttons.BigButton,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_START => Buttons.Start,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_LEFT_STICK => Buttons.LeftStick,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_RIGHT_STICK => Buttons.RightStick,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_LEFT_SHOULDER => Buttons.LeftShoulder,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_RIGHT_SHOULDER => Buttons.RightShoulder,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_UP => Buttons.DPadUp,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_DOWN => Buttons.DPadDown,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_LEFT => Buttons.DPadLeft,
        SDL.SDL_GamepadButton.SDL_GAMEPAD_BUTTON_DPAD_RIGHT => Buttons.DPadRight,
        _ => 0,
    };

    /// <summary>An axis value with the dead zone taken out and the rest stretched back over 0..1.</summary>
    private static float Dead(float value)
        => MathF.Abs(value) < StickDeadZone ? 0f : MathF.Sign(value) * (MathF.Abs(value) - StickDeadZone) / (1f - StickDeadZone);

    /// <summary>One opened pad: SDL's id and handle, and what its events have said so far.</summary>
    private sealed class Pad(uint id, IntPtr handle)
    {
        public uint Id { get; } = id;
        public IntPtr Handle { get; } = handle;
        public Buttons Held { get; set; }
        /// <summary>Indexed by SDL_GamepadAxis: left x, left y, right x, right y, left trigger, right trigger.</summary>
        public float[] Axes { get; } = new float[6];

        /// <summary>The pad as XNA sees it: Y up, dead zones applied, and the trigger and stick buttons set from their travel.</summary>
        public GamePadState State()
        {
            var left = new Vector2(Dead(Axes[0]), -Dead(Axes[1]));
            var right = new Vector2(Dead(Axes[2]), -Dead(Axes[3]));
            float leftTrigger = Math.Max(Axes[4], 0f), rightTrigger = Math.Max(Axes[5], 0f);
            Buttons held = Held
                | (leftTrigger > TriggerThreshold ? Buttons.LeftTrigger : 0)
                | (rightTrigger > TriggerThreshold ? Buttons.RightTrigger : 0)
                | (left.X < -StickThreshold ? Buttons.LeftThumbstickLeft : 0)
                | (left.X > StickThreshold ? Buttons.LeftThumbstickRight : 0)
                | (left.Y > StickThreshold ? Buttons.LeftThumbstickUp : 0)
                | (left.Y < -StickThreshold ? Buttons.LeftThumbstickDown : 0)
                | (right.X < -StickThreshold ? Buttons.RightThumbstickLeft : 0)
                | (right.X > StickThreshold ? Buttons.RightThumbstickRight : 0)
                | (right.Y > StickThreshold ? Buttons.RightThumbstickUp : 0)
                | (right.Y < -StickThreshold ? Buttons.RightThumbstickDown : 0);
            return new GamePadState(left, right, leftTrigger, rightTrigger, held);
        }
    }
}
