using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Content.Levels;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game.Play
{
    /// <summary>The tutorial words and the data that answers them.</summary>
    public sealed partial class LevelPlay
    {
        readonly TutorialHints hints = new();

        static readonly ControllerFunction[] ClosingButtons;

        /// <summary>The tutorial hints of the level.</summary>
        public TutorialHints Hints => hints;

        void CloseDialogHint(ControlFrame? input, PadFrame? pad)
        {
            var tutorial = Level.Game.Tutorial;
            // Nothing happens while no dialog hint is shown.
            if (tutorial.DialogHint is null || !Closes(input, pad, IsInCutscene)) return;
            // Closing the hint runs its trigger, if it has one.
            if (tutorial.Close() is { } self and not 0 && Scene?.Scripts is { } scripts) scripts.ExecuteTrigger(self, null, false);
        }

        /// <summary>What closes a dialog hint: a closing button, a click, or a key.</summary>
        /// <remarks>
        /// Every key but Escape, and no key during a cutscene.
        /// </remarks>
        public static bool Closes(ControlFrame? input, PadFrame? pad, bool inCutscene)
        {
            // Pad buttons and clicks close a hint even during a cutscene; keys do not.
            if (pad is { } gamePad && ClosingButtons.Any(gamePad.IsPressed)) return true;
            if (input is not { } frame) return false;
            if (Clicked(frame.Mouse.LeftButton, frame.LastMouse.LeftButton)
                || Clicked(frame.Mouse.RightButton, frame.LastMouse.RightButton)) return true;
            // A cutscene's own skip keys belong to SkipsCutscene.
            return !inCutscene && frame.Keyboard.GetPressedKeys().Any(k => k != Keys.Escape
                && !frame.LastKeyboard.IsKeyDown(k));

            static bool Clicked(ButtonState now, ButtonState before) =>
                now == ButtonState.Pressed && before == ButtonState.Released;
        }

        void StepTutorial(float dt)
        {
            // The tutorial state steps before the hints read it.
            Level.Game.Tutorial.Step(dt);
            hints.Step(dt, Level.Game.Tutorial);
        }

        /// <summary>Writes the tutorial hints; the keys' letters are rebuilt only when the bindings change.</summary>
        public void WriteTutorial(GuiPictures into)
        {
            ArgumentNullException.ThrowIfNull(into);
            var bindings = Controls.Bindings;
            // Compared by reference, so a new bindings object, such as one from Bind, rebuilds the
            // letters.
            if (!ReferenceEquals(keyLetters.Bindings, bindings))
                keyLetters = (bindings, HintClips.Letters(bindings, TutorialText));
            into.Tutorial = hints.Picture(TutorialText, padUsed, Level.Game.Tutorial, keyLetters.Glyphs);
        }

        /// <summary>Phrases looked up once.</summary>
        readonly Dictionary<string, string> tutorialTexts = new();

        (ControlBindings Bindings, string Glyphs) keyLetters;

        string TutorialText(string key)
        {
            // Each key is looked up once. Without a string table, the key itself stands in as the
            // text and is cached that way.
            if (!tutorialTexts.TryGetValue(key, out string clips))
                tutorialTexts[key] = clips = Strings is { } strings
                    ? strings.ParseReferences(strings.Get(key)) : key;
            return clips;
        }
    }
}
