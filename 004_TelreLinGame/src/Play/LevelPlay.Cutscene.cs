using System;
using System.Linq;
using TelreLin.Content.Xna;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game.Play
{
    /// <summary>The cutscene bars and their skipping.</summary>
    public sealed partial class LevelPlay
    {
        /// <summary>
        /// Fixed at the first skip press, so it keeps that device's glyph afterwards. Until then,
        /// WriteCutscene shows the keyboard glyph.
        /// </summary>
        string skipText;

        public CutsceneBars Bars { get; } = new CutsceneBars();

        public bool IsInCutscene => Bars.IsInCutscene(Level.Game);
        /// <summary>
        /// Any newly pressed key skips, except Escape, which never does. On the pad, Start, B, A or
        /// Back skips.
        /// </summary>
        public static bool SkipsCutscene(ControlFrame? keys, PadFrame? pad) =>
            keys is { } frame && frame.Keyboard.GetPressedKeys().Any(k => k != Keys.Escape
                && !frame.LastKeyboard.IsKeyDown(k))
            || pad is { } gamePad && (gamePad.IsPressed(ControllerFunction.Start)
                || gamePad.IsPressed(ControllerFunction.B) || gamePad.IsPressed(ControllerFunction.A)
                || gamePad.IsPressed(ControllerFunction.Back));

        void StepCutscene(float dt, ControlFrame? input, PadFrame? pad)
        {
            // Without scene scripts, nothing can skip the cutscene.
            if (IsInCutscene && SkipsCutscene(input, pad) && Scene?.Scripts is { } scripts)
            {
                // The glyph depends on the device the press came from, so it is measured after the
                // input is read rather than before.
                skipText ??= SkipText(pad.HasValue);
                scripts.SkipCutscene();
            }
            // The bars move every frame, whether or not the cutscene was skipped.
            Bars.Update(dt, Level.Game, Level.Level.Stage);
        }

        /// <summary>The line <c>#cut_press_skip</c> carries, with its device glyph where the string keeps one.</summary>
        string SkipText(bool padded) => (Strings?.Get("#cut_press_skip")
                ?? $"#1; Skip").Replace("#1;", (padded ? PadAGlyph : SpaceBarGlyph).ToString(), StringComparison.Ordinal);

        /// <summary>Writes the letterbox bars and the skip line.</summary>
        public void WriteCutscene(GuiPictures into)
        {
            ArgumentNullException.ThrowIfNull(into);
            // The bars and the skip line are written only while the bars show.
            if (Bars.Amount > 0) into.Letterbox = (Bars.Amount, Bars.Prompt, skipText ?? SkipText(padded: false));
        }
    }
}
