using System;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Spells;
using Vec3 = System.Numerics.Vector3;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>KeyboardMouseControl.cs</c>. The user interface (Keyboard/Mouse): the keys, the mouse, and the combos they conjure.
/// </summary>
public sealed class KeyboardMouseControl
{
    private readonly ControlBindings bindings;
    private readonly ElementCooldowns cooldowns;

    private object? pressedTarget, lockedTarget;
    private bool interactLock, walking;

    public KeyboardMouseControl(ControlBindings bindings)
    {
        this.bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        cooldowns = new();
        Combos = new();
    }

    /// <summary>
    /// The bindings this hand runs on.
    /// </summary>
    public ControlBindings Bindings => bindings;

    /// <summary>
    /// Forgets the user's hand — nothing left walking or awaited.
    /// </summary>
    public void Reset()
    {
        interactLock = false;
        walking = false;
        pressedTarget = null;
        lockedTarget = null;
    }

    /// <summary>
    /// The ways the spell combos are walked.
    /// </summary>
    public SpellCombos Combos { get; }

    /// <summary>
    /// What the cursor holds — an actor or an item — for the nameplate, after this frame's <see cref="Update"/>. <c>null</c>
    /// while casting on the area, which holds nothing to show.
    /// </summary>
    public object? Hovered { get; private set; }

    /// <summary>
    /// Drives the wizard from the keyboard and the mouse, once a frame.
    /// </summary>
    public void Update(ControlFrame input, Player player, Scripting.ScriptScene scene, CursorPick cursor, float dt)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(scene);
        var tutorial = scene.Game.Tutorial;

        // Cooldowns run before the avatar check, so they keep running down while the avatar is
        // missing or dead, and stand still only in cutscenes.
        if (!scene.Game.InCutscene)
            cooldowns.Update(dt);
        var avatar = player.Avatar;
        if (avatar is null || avatar.IsDead)
            return;
        // Movement limited: no casts, no movement, only the releases, and this frame's nameplate reads nothing held.
        if (scene.Stage.IsInputLimited || scene.Game.InCutscene)
        {
            // Reset also drops the locked target, so a Move held through the limit does not walk
            // back to it afterwards.
            ControlTargets.LetGo(avatar);
            Reset();
            Hovered = null;
            return;
        }

        bool area = input.IsDown(bindings[KeyboardBindings.Shift]);
        // Holding Shift stops any walk, and only Walk sets it again once Shift is up.
        walking &= !area;
        // The held target is walked to even when the cursor has moved off it, for as long as Move is held.
        object? cursorAt = area ? null : lockedTarget ?? ControlTargets.UnderCursor(avatar, scene, cursor);
        // The nameplate is the under-cursor target, nothing while casting on the area.
        Hovered = area ? null : ControlTargets.UnderCursor(avatar, scene, cursor);
        // False whenever nothing is under the cursor, so Walk is never told a missing target is in
        // reach.
        bool inReach = cursorAt is not null && ControlTargets.InReach(avatar, scene, cursorAt);
        // Relative to the avatar: the locked target's place while one is locked, else the cursor's
        // ground point.
        Vec3 toward = (lockedTarget is null ? cursor.Ground : ControlTargets.Where(scene, lockedTarget)) -
            avatar.Position;

        // Steers with the walking flag left by the last frame's Walk, before this frame's Move
        // state is read.
        avatar.Steer(toward, walking);

        var move = bindings[KeyboardBindings.Move];
        // Nothing held any longer: the locked target is forgotten.
        if (!input.IsDown(move))
        {
            // The same fields as Reset, so letting go of Move also clears the interaction lock
            // that holds a walk back.
            interactLock = false;
            walking = false;
            pressedTarget = null;
            lockedTarget = null;
        }

        if (!scene.Game.InCutscene)
        {
            if (area)
            {
                Casts(avatar, input, tutorial, area: true);
                // Move attacks on the press. While held, it keeps attacking only with a gun or a
                // spell-charged right hand. The argument is whether weapon casts are allowed.
                if (input.IsPressed(move) || (input.IsDown(move) &&
                    (avatar.IsWieldingGun || (avatar.ItemIn(Character.WeaponSlot)?.IsSpellCharged ?? false))))
                    avatar.Attack(!tutorial.DisabledCastTypes.Contains(CastType.Weapon));
                else if (input.IsReleased(move))
                    avatar.ReleaseAttack();
            }
            else
            {
                Casts(avatar, input, tutorial, area: false);
                // Back on the cursor: a held attack is released.
                if (avatar.Attacking)
                    avatar.ReleaseAttack();
                Walk(avatar, scene, input, cursorAt, inReach);
            }
        }

        var castSelf = bindings[KeyboardBindings.CastSelf];
        if (input.IsPressed(castSelf))
        {
            // With no elements queued, a self cast goes through even when the tutorial disables
            // it.
            if (avatar.SpellQueue.Count is 0 || !tutorial.DisabledCastTypes.Contains(CastType.Self))
                avatar.PressCast(CastType.Self);
        }
        else if (input.IsReleased(castSelf))
            avatar.ReleaseCast(CastType.Self);

        PickMagick(player, avatar, input);
        if (input.IsPressed(bindings[KeyboardBindings.Boost]))
            avatar.Boost();
        // Set every frame from the held key, so letting go of Block ends it at once.
        avatar.IsBlocking = input.IsDown(bindings[KeyboardBindings.Block]);
        ConjureKeys(avatar, input, tutorial.DisabledElements);
    }

    /// <summary>
    /// The elements the keys conjure, once their combos are complete.
    /// </summary>
    private static readonly (Elements Element, KeyboardBindings Key)[] ElementKeys =
    [
        (Elements.Water, KeyboardBindings.Water),
        (Elements.Lightning, KeyboardBindings.Lightning),
        (Elements.Life, KeyboardBindings.Life),
        (Elements.Arcane, KeyboardBindings.Arcane),
        (Elements.Shield, KeyboardBindings.Shield),
        (Elements.Earth, KeyboardBindings.Earth),
        (Elements.Cold, KeyboardBindings.Cold),
        (Elements.Fire, KeyboardBindings.Fire),
    ];

    /// <summary>
    /// The primary and secondary casts: force on the cursor, the area with Shift held; the other one is released.
    /// </summary>
    private void Casts(Character avatar, ControlFrame input, Scripting.ScriptTutorial tutorial, bool area)
    {
        var castPrimary = area ? CastType.Area : CastType.Force;
        var castSecondary = area ? CastType.Force : CastType.Area;
        avatar.ReleaseCast(castSecondary);
        if (input.IsDown(bindings[KeyboardBindings.Cast]))
        {
            if (!tutorial.DisabledCastTypes.Contains(castPrimary) &&
                (avatar.SpellQueue.Count > 0 || !tutorial.IsPushDisabled))
                avatar.PressCast(castPrimary);
        }
        else
            avatar.ReleaseCast(castPrimary);
    }

    /// <summary>
    /// Walks toward the cursor with Move held — the target locked at the press is walked to even when the cursor has
    /// since moved off it.
    /// </summary>
    private void Walk(Character avatar, Scripting.ScriptScene scene, ControlFrame input, object? target,
        bool inReach)
    {
        var move = bindings[KeyboardBindings.Move];
        if (input.IsPressed(move))
        {
            if (inReach)
            {
                // inReach is only true with a target, so target is not null here.
                ControlTargets.Use(avatar, scene, target!);
                // Keeps the held Move from walking until it is let go.
                interactLock = true;
            }
            else
            {
                // Out of reach: the target is walked to while Move is held, and used once reached.
                pressedTarget = target;
                lockedTarget = target;
            }
        }
        else if (input.IsDown(move) && !interactLock)
        {
            // Walking starts only from the frame after the press.
            walking = true;
            // Null when Move was pressed on nothing, which just walks.
            if (pressedTarget is not null && inReach)
            {
                ControlTargets.Use(avatar, scene, pressedTarget);
                pressedTarget = null;
                lockedTarget = null;
            }
        }
    }

    /// <summary>
    /// Cycles the selected magick.
    /// </summary>
    private void PickMagick(Player player, Character avatar, ControlFrame input)
    {
        // PrevMagick wins when both are pressed in one frame.
        int direction =
            input.IsPressed(bindings[KeyboardBindings.PrevMagick]) ? -1 :
            input.IsPressed(bindings[KeyboardBindings.NextMagick]) ? 1 : 0;
        if (direction is not 0)
            player.SelectedMagick = GamePadControl.NextMagick(player.SelectedMagick, direction, avatar.MayCast);
    }

    /// <summary>
    /// The element keys, each cooled.
    /// </summary>
    private void ConjureKeys(Character avatar, ControlFrame input, Elements disabled)
    {
        foreach (var (element, key) in ElementKeys)
        {
            // A disabled or cooling element leaves its cooldown untouched.
            if (!input.IsPressed(bindings[key]) || !cooldowns.CanCast(element, disabled))
                continue;
            // A key feeds the same combo tree as the stick, giving its element's two ways in turn.
            var (first, second) = SpellCombos.Pairs[element];
            foreach (var direction in (ReadOnlySpan<ControllerDirection>)[first, second])
            {
                // The ways are skipped here, but the element's cooldown below still starts.
                if (avatar.IsInEvent || avatar.State == CharacterStates.Charge)
                    continue;
                // A combo it may not finish is never kept.
                var conjured = Combos.Give(direction, e => (e & disabled) is 0);
                if (conjured is not 0)
                    avatar.Conjure(conjured);
            }
            // Starts whether or not an element was conjured.
            cooldowns.Start(element);
        }
    }
}
