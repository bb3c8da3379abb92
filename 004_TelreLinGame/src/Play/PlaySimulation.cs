using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Threading;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Liquids;

namespace TelreLin.Game.Play;

/// <summary>
/// Ticks a playing level and prepares a <see cref="PlayFrame"/> for each render frame.
/// </summary>
public sealed class PlaySimulation : ISimulation<PlayFrame>
{
    private readonly IGameHost host;
    private readonly LevelPlay play;
    private readonly Action? pauses;
    private GameCamera previous;
    private InputState last;
    private bool usingPad, wasUsingPad, started;
    private bool escaping;
    private string? error;

    /// <summary>Plays <paramref name="play"/> on <paramref name="host"/>.</summary>
    /// <remarks>
    /// <paramref name="escape"/> is called on Escape (or the pad's Start button) while
    /// playing: absent, Escape closes the game. A key counts once per press however
    /// long it is held.
    /// </remarks>
    public PlaySimulation(IGameHost host, LevelPlay play, Action? escape = null)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.play = play ?? throw new ArgumentNullException(nameof(play));
        pauses = escape;
        previous = GameCamera.Initial;
    }

    /// <summary>What stopped the level, or <c>null</c>.</summary>
    public string? Error => error;

    /// <summary>Clears the input this simulation was holding, so a resume is not a false press.</summary>
    public void Pause()
    {
        last = default;
        escaping = true;
    }

    /// <inheritdoc />
    public void Tick(double dt)
    {
        var input = host.Input.Value;
        var key = input.Keyboard;
        // Start counts only when there is an escape callback. Nothing counts while the window is
        // inactive.
        bool pressed = input.IsActive && (key.IsKeyDown(Keys.Escape)
            || (pauses is not null && input.Pad.IsButtonDown(Buttons.Start)));
        // Edge detection: only a fresh press fires. Pause sets escaping, so a key still held when
        // play resumes does not pause again.
        bool newEscape = pressed && !escaping;
        escaping = pressed;
        if (newEscape && pauses is not null)
        {
            pauses();
            // The pausing tick does not advance the world.
            return;
        }

        // With no callback, exit is requested on any held press, and this tick still runs.
        if (pressed && pauses is null)
        {
            host.RequestExit();
        }

        // Set before the error check, so a stopped level has previous equal to its current camera
        // and the view stops moving.
        previous = play.Camera;
        if (error is not null)
        {
            return;
        }

        try
        {
            if (!started)
            {
                started = true;
                play.Start();
                // The camera is resampled after Start, so the first frame does not interpolate
                // from GameCamera.Initial.
                previous = play.Camera;
                return;
            }

            // Null unless both this and the last input were active. A default InputState is
            // inactive, so the first tick after Pause gets no controls, and no deltas come from
            // stale state.
            var controls = input.IsActive && last.IsActive
                ? new ControlFrame(input.Keyboard, input.Mouse, last.Keyboard, last.Mouse)
                : (ControlFrame?)null;
            usingPad = Device(input, last, usingPad);
            var pad = controls is { } && usingPad
                ? new PadFrame(input.Pad, last.Pad, play.PadBindings) : (PadFrame?)null;
            last = input;
            // Letting go happens when the avatar could act: a dead one throws nothing away.
            var avatar = play.Player.Avatar;
            // When controls drop or the device changes, held targets are released and both
            // mappings reset, so a button held in one mode is not carried into the other.
            if (avatar is not null && !avatar.IsDead && (controls is null || usingPad != wasUsingPad))
            {
                ControlTargets.LetGo(avatar);
                play.Controls.Reset();
                play.Pad.Reset();
            }

            wasUsingPad = usingPad;
            play.Tick((float)dt, controls, input.Screen, pad);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // A level's script is not the game: one that raises stops the level, and the
            // window stays up with what was last drawn.
            error = ex.Message;
            Console.Error.WriteLine($"TelreLin: the level stopped: {ex}");
        }
    }

    /// <summary>Whether the pad drives this frame rather than the keyboard and mouse.</summary>
    /// <remarks>A pad at rest keeps control only until the keys or mouse are used.</remarks>
    public static bool Device(InputState input, InputState last, bool usingPad)
    {
        var pad = input.Pad;
        // A button change counts as use whether it is a press or a release. Sticks must pass 0.25
        // (left) or 0.30 (right), and triggers must reach half travel, so drift at rest takes no
        // control.
        bool padUsed = pad.IsConnected
            && (pad.Buttons != last.Pad.Buttons
                || pad.ThumbSticks.Left.Length() > 0.25f
                || pad.ThumbSticks.Right.Length() > 0.30f
                || pad.Triggers.Left >= 0.5f || pad.Triggers.Right >= 0.5f);
        bool keysUsed = input.Keyboard.GetPressedKeys().Length != 0
            || input.Mouse.LeftButton == ButtonState.Pressed
            || input.Mouse.RightButton == ButtonState.Pressed
            || input.Mouse.MiddleButton == ButtonState.Pressed
            || (input.Mouse.X, input.Mouse.Y) != (last.Mouse.X, last.Mouse.Y)
            || input.Mouse.ScrollWheelValue != last.Mouse.ScrollWheelValue;
        // A disconnected pad is always false. Example: pad connected, sticks idle, usingPad true,
        // mouse moved, so the result is false and keys take over.
        return pad.IsConnected && (padUsed || (usingPad && !keysUsed));
    }

    private void WriteLiquids(List<LiquidFreeze> into)
    {
        var world = play.World.Liquids;
        int used = 0;
        foreach (var liquid in world)
        {
            // Liquids with a negative key get no entry.
            if (liquid.Key < 0)
            {
                continue;
            }

            // Each liquid keeps its entry; its values are copied again only when its
            // version has moved.
            if (used >= into.Count || !ReferenceEquals(into[used].Source, liquid))
            {
                // Entries are matched by position and reference: the first mismatch drops every
                // entry after it, so removing one liquid rebuilds all the entries that follow.
                into.RemoveRange(used, into.Count - used);
                into.Add(new LiquidFreeze(liquid.Key, liquid));
            }

            var entry = into[used++];
            if (entry.Version != liquid.Version)
            {
                if (entry.Values.Length != liquid.FreezeValues.Length)
                {
                    // The array is replaced only when the value count changes; otherwise it is
                    // refilled in place.
                    entry.Values = new float[liquid.FreezeValues.Length];
                }

                liquid.FreezeValues.CopyTo(entry.Values);
                entry.Version = liquid.Version;
            }
        }

        // Drops entries left over from liquids no longer present at the end.
        into.RemoveRange(used, into.Count - used);
    }

    /// <inheritdoc />
    public void WriteFrame(PlayFrame frame, FrameTiming timing)
    {
        frame.Timing = timing;
        frame.Previous = previous;
        frame.Current = play.Camera;
        var scene = play.Scene;
        // An empty model name is treated as no model.
        frame.Model = scene?.Definition.Model is { Length: > 0 } model ? model : null;
        frame.SceneName = scene?.Definition.Name;
        frame.Settings = scene?.Definition.Settings;
        frame.Cover = play.Cover;
        frame.Transition = play.Transitions.Picture;
        WriteLiquids(frame.Liquids);
        play.Requests.Clear();
        EntityPictures.Collect(play.World, play.Looks, frame.Models);
        play.Spells.WriteModels(frame.Models);
        play.Spells.Write(frame.Spells);
        // Gui is reused between frames, so it is emptied before each writer adds to it.
        frame.Gui.Clear();
        play.WriteHud(frame.Gui);
        play.WriteTutorial(frame.Gui);
        play.Dialogs?.Write(frame.Gui);
        play.WriteCutscene(frame.Gui);
        frame.Gui.Prompt = play.Prompt;
        if (scene?.Scripts is { } script)
        {
            script.Places.Placements(frame.Parts);
            script.Places.Highlights(frame.Highlighted);
        }
        else
        {
            // With no script, the lists are emptied so parts from a previous scene are not drawn.
            frame.Parts.Clear();
            frame.Highlighted.Clear();
        }
        frame.Error = error;
    }
}
