/*
 * Builds the dialog manager from the level's dialog setup and shares it with the game, steps it
 * each frame while freezing world physics as it asks, lets the local player advance a waiting
 * dialogue with space, left click or pad A, and takes the script requests that start or end
 * dialogs.
 */
using System.Linq;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Xna;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Dialogs;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game.Play
{
    /// <summary>Shows and hides the dialog bubbles.</summary>
    public sealed partial class LevelPlay
    {
        public DialogManager Dialogs { get; private set; }
        public StringTable Strings { get; private set; }

        // The space bar stands for the pad's A (see SkipText), and a click for the click that
        // began the talk.
        static readonly ControlBinding[] TalkKeys = [ControlBinding.Of(Keys.Space), ControlBinding.Of(MouseButton.Left)];

        void SetUpDialogs(LevelDialogs setup)
        {
            // With no setup, Dialogs and Strings stay null, and every method here then does
            // nothing or returns false.
            if (setup is null) return;
            Strings = setup.Strings;
            Dialogs = new DialogManager(setup.Dialogs, setup.Strings, setup.Wrapping, World,
                Level.Level.Stage, () => IsInCutscene);
            Level.Game.Dialogs = Dialogs;
        }
        public const char SpaceBarGlyph = '\u032A', PadAGlyph = '\u0324';

        void StepDialogs(float dt)
        {
            if (Dialogs is null) return;
            Dialogs.Update(dt);
            // Physics stays frozen for as long as the manager says so.
            World.IsPhysicsFrozen = Dialogs.IsFrozen;
        }

        /// <summary>Lets a waiting dialogue go.</summary>
        bool Talk(ControlFrame? input, PadFrame? pad)
        {
            if (Dialogs is null || !Dialogs.CanAdvance(Player)) return false;
            bool pressed = input is { } f && TalkKeys.Any(f.IsPressed)
                || pad is { } p && p.IsPressed(ControllerFunction.A);
            if (pressed) Dialogs.Advance(Player);
            // A held dialogue reports true even without a press, so Tick still treats the input as
            // consumed.
            return pressed || Dialogs.Holds(Player);
        }

        /// <returns>Whether the request was handled here.</returns>
        bool Take(ScriptRequest request)
        {
            switch (request)
            {
                case StartDialogRequest start:
                    // An interaction with a known speaker and a player whose avatar is the
                    // interactor opens that speaker's talk; otherwise the dialog is started at an
                    // anchor.
                    if (start is { Interactor: { } interactor, Speaker: { } speaker }
                        && Dialogs is { } open && PlayerOf(interactor) is { } player)
                    {
                        open.Talk(speaker, player);
                        return true;
                    }
                    if (Dialogs is { } unsent)
                    {
                        // The position At is used only when there is no speaker to anchor to.
                        unsent.Start(start.Dialog, new DialogAnchor(start.Speaker,
                            start.Speaker is not null ? null : start.At, start.OnScreen),
                            start.Speaker is { IsPlayer: true } speakingPlayer ? PlayerOf(speakingPlayer) : null);
                        return true;
                    }
                    return false;
                case EndDialogsRequest:
                    if (Dialogs is { } cleared)
                    {
                        cleared.EndAll();
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Null when there is no session or no player owns that avatar.
        /// </summary>
        Player PlayerOf(Character avatar) => World.Session?.Players.FirstOrDefault(p => p.Avatar == avatar);
    }
}
