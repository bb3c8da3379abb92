using System;
using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Spells;
using TelreLin.Engine.Scripting;

namespace TelreLin.Engine.Input;

/// <summary>
/// What pad input does to an avatar.
/// </summary>
/// <remarks>
/// The avatar walks with the left stick and casts with triggers: drawing a
/// spell is the stick moving through a sequence of positions and that moving
/// being the cast.
///
/// The pick is the first thing ahead of the avatar; there is no cursor, the
/// body is the aim.
/// </remarks>
public sealed class GamePadControl
{
    /// <summary>How far the stick has to be to read as a direction at all.</summary>
    public const float DeadZone = 0.25f;

    /// <summary>How far it has to get to be drawing a shape now.</summary>
    public const float GestureStart = 0.6f;

    /// <summary>How far it has to let back for the shape to be over.</summary>
    public const float GestureRest = 0.3f;

    /// <summary>
    /// How close the stick must be to a combo's second position to have
    /// reached it, measured from the anchor.
    /// </summary>
    public const float GestureReach = 0.5f;

    /// <summary>Where the gesture is now, and whether it has been given.</summary>
    private ControllerDirection current, shown;

    /// <summary>
    /// Set once a combo has been given, and cleared only when the stick drops under GestureRest, so
    /// one sweep gives one combo.
    /// </summary>
    private bool locked;

    /// <summary>
    /// The gesture's state to nothing, so a race starts with no shape drawn.
    /// </summary>
    public void Reset()
    {
        locked = false;
        WantsWheel = false;
        current = shown = ControllerDirection.Center;
    }

    /// <summary>
    /// The direction the wand is showing the player.
    /// </summary>
    public ControllerDirection Shown => shown == ControllerDirection.Center ? current : shown;

    /// <summary>
    /// Whether this frame held the sequence open, which is what turns the
    /// channel's wheel on and off.
    /// </summary>
    public bool WantsWheel { get; private set; }

    /// <summary>Which spells the stick goes through.</summary>
    public SpellCombos Combos { get; } = new();

    /// <summary>
    /// Applies one frame of pad input to the player's avatar.
    /// </summary>
    public void Update(PadFrame pad, Player player, ScriptScene scene)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(scene);

        Character? avatar = player.Avatar;
        if (avatar is null || avatar.IsDead)
        {
            return;
        }
        // Limited input releases everything and clears the gesture, so nothing pressed before
        // carries on afterwards.
        if (scene.Stage.IsInputLimited || scene.Game.InCutscene)
        {
            ControlTargets.LetGo(avatar);
            Reset();
            return;
        }

        ScriptTutorial tutorial = scene.Game.Tutorial;

        // Either a press or a hold of Attack fires, because a charged spell
        // has nothing to press: it is already loaded and the button lets it
        // go
        if (pad.IsPressed(ControllerFunction.Attack)
            || pad.IsDown(ControllerFunction.Attack) && (avatar.IsWieldingGun || avatar.ItemIn(Character.WeaponSlot)?.IsSpellCharged == true))
        {
            // The argument is whether the tutorial still allows Weapon casts.
            avatar.Attack(!tutorial.DisabledCastTypes.Contains(CastType.Weapon));
        }
        else if (pad.IsReleased(ControllerFunction.Attack))
        {
            avatar.ReleaseAttack();
        }

        if (pad.IsPressed(ControllerFunction.Boost))
        {
            avatar.Boost();
        }

        if (pad.IsPressed(ControllerFunction.Interact))
        {
            if (ControlTargets.Ahead(avatar, scene) is { } target)
            {
                ControlTargets.Use(avatar, scene, target);
            }
        }

        if (pad.IsPressed(ControllerFunction.Special))
        {
            // The tutorial's Special lock only applies while spells are queued; with an empty
            // queue Special is always pressed.
            if (avatar.SpellQueue.Count == 0 || !tutorial.DisabledCastTypes.Contains(CastType.Self))
            {
                avatar.PressCast(CastType.Self);
            }
        }
        else if (pad.IsReleased(ControllerFunction.Special))
        {
            avatar.ReleaseCast(CastType.Self);
        }

        // Recomputed every frame, so letting go of the wheel button turns the wheel off on the
        // next update.
        WantsWheel = pad.IsDown(ControllerFunction.Spell_Wheel);

        // Blocking is a held state rather than a cast
        avatar.IsBlocking = pad.IsDown(ControllerFunction.Block);

        Gesture(avatar, new Vector2(
            pad.Value(ControllerFunction.Spell_Right) - pad.Value(ControllerFunction.Spell_Left),
            pad.Value(ControllerFunction.Spell_Up) - pad.Value(ControllerFunction.Spell_Down)),
            tutorial.DisabledElements);

        Vector2 stick = new(
            pad.Value(ControllerFunction.Move_Right) - pad.Value(ControllerFunction.Move_Left),
            pad.Value(ControllerFunction.Move_Up) - pad.Value(ControllerFunction.Move_Down));
        // Diagonals are cut back to length 1, e.g. (0.9, 0.9) becomes about (0.71, 0.71). Anything
        // under the dead zone stops, e.g. (0.1, 0.2) at length 0.22.
        stick = stick.Length() > 1 ? Vector2.Normalize(stick) : stick.Length() < DeadZone ? Vector2.Zero : stick;
        // Stick up is minus Z in the world.
        avatar.Drive(new Vector3(stick.X, 0, -stick.Y));

        // Area before Primary means holding both keeps firing the area spell
        Cast(avatar, pad.IsDown(ControllerFunction.Cast_Area), CastType.Area, tutorial);
        Cast(avatar, pad.IsDown(ControllerFunction.Cast_Force), CastType.Force, tutorial);

        // Magick selection is a step from the current one
        int step = pad.IsPressed(ControllerFunction.Magick_Next) ? 1 : pad.IsPressed(ControllerFunction.Magick_Prev) ? -1 : 0;
        if (step != 0)
        {
            player.SelectedMagick = NextMagick(player.SelectedMagick, step, avatar.MayCast);
        }
    }

    private static void Cast(Character avatar, bool held, CastType cast, ScriptTutorial tutorial)
    {
        if (!held)
        {
            avatar.ReleaseCast(cast);
        }
        else if (!tutorial.DisabledCastTypes.Contains(cast)
            && (avatar.SpellQueue.Count > 0 || !tutorial.IsPushDisabled))
        {
            avatar.PressCast(cast);
        }
    }

    /// <summary>
    /// Tells a second shape drawn in the same stretch of stick from the first.
    /// </summary>
    private void Gesture(Character avatar, Vector2 stick, Elements disabled)
    {
        float length = stick.Length();

        // Let go and nothing is drawn, so drawing again afterwards is possible
        if (length < GestureRest)
        {
            locked = false;
            shown = current = ControllerDirection.Center;
            return;
        }

        // A finished combo holds until the stick is let come back
        if (locked)
        {
            return;
        }

        // Shows the gesture now, whichever direction has begun, so the wand
        // is showing a choice on the way to it rather than nothing
        if (length < GestureStart)
        {
            // Between 0.3 and 0.6 only the shown direction moves. Ties go horizontal, and zero
            // reads as Right or Up.
            shown = MathF.Abs(stick.X) >= MathF.Abs(stick.Y)
                ? (stick.X >= 0 ? ControllerDirection.Right : ControllerDirection.Left)
                : (stick.Y >= 0 ? ControllerDirection.Up : ControllerDirection.Down);
            return;
        }

        shown = ControllerDirection.Center;
        // From Center, Nearest can still give Center. At (0.5, 0.5) the stick is 0.71 from every
        // axis point, so a diagonal starts nothing.
        ControllerDirection next = current == ControllerDirection.Center
            ? Nearest(stick)
            : Turned(current, stick);
        // A combo completes only by turning away from a direction already held, never by leaving
        // Center.
        if (next != current && current != ControllerDirection.Center)
        {
            // Both the direction started from and the one reached for give an
            // element; a combo that is not there gives none
            foreach (ControllerDirection drawn in new[] { current, next })
            {
                // In an event or while charging, nothing is conjured, but the combo still locks.
                if (!avatar.IsInEvent && avatar.State != CharacterStates.Charge)
                {
                    Elements element = Combos.Give(drawn, e => (e & disabled) == 0);
                    if (element != Elements.None)
                    {
                        avatar.Conjure(element);
                    }
                }
            }
            // Locks even when no element was given, so a failed combo also needs the stick let
            // back.
            locked = true;
        }
        else
        {
            current = next;
        }
    }

    /// <summary>The direction the stick is pointing at, if it is anywhere near one.</summary>
    private static ControllerDirection Nearest(Vector2 stick)
    {
        ControllerDirection nearest = ControllerDirection.Center;
        foreach ((ControllerDirection direction, Vector2 at) in new[]
        {
            (ControllerDirection.Right, Vector2.UnitX),
            (ControllerDirection.Left, -Vector2.UnitX),
            (ControllerDirection.Up, Vector2.UnitY),
            (ControllerDirection.Down, -Vector2.UnitY),
        })
        {
            // Axis points are at least 1.41 apart, so at most one lies within 0.5 and the order of
            // the list never matters.
            if (Vector2.Distance(at, stick) < GestureReach)
            {
                nearest = direction;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Which direction the stick has turned to across from where it was;
    /// no change while it still leans along the same axis.
    /// </summary>
    private static ControllerDirection Turned(ControllerDirection from, Vector2 stick)
    {
        bool horizontal = from is ControllerDirection.Left or ControllerDirection.Right;
        bool vertical = from is ControllerDirection.Up or ControllerDirection.Down;
        // Only a turn onto the other axis counts. From Up, (0.7, 0.2) gives Right, but going from
        // Left straight across to Right stays Left.
        if (vertical && MathF.Abs(stick.X) > MathF.Abs(stick.Y))
        {
            return stick.X > 0 ? ControllerDirection.Right : ControllerDirection.Left;
        }
        if (horizontal && MathF.Abs(stick.Y) > MathF.Abs(stick.X))
        {
            return stick.Y > 0 ? ControllerDirection.Up : ControllerDirection.Down;
        }
        return from;
    }

    /// <summary>
    /// The magick <paramref name="step"/> (one way, minus the other) from
    /// <paramref name="from"/>, stepping over the unawarded ones instead of
    /// landing on them, because landing on None would do nothing when cast.
    /// </summary>
    public static MagickType NextMagick(MagickType from, int step, Func<MagickType, bool> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        const int count = 35;
        int index = (int)from;
        for (int i = 0; i < count; i++)
        {
            // The second modulo keeps a negative step in range: from 0, a step of -1 gives (-1 +
            // 35) % 35 = 34.
            index = ((index + step) % count + count) % count;
            // The search stops at index 0 as well as at an allowed magick, and 35 steps always
            // pass it, so the loop ends.
            if (index == 0 || allowed((MagickType)index))
            {
                break;
            }
        }
        return (MagickType)index;
    }
}
