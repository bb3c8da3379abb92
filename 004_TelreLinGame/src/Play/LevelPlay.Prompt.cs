using System;
using System.Globalization;
using TelreLin.Content.Levels;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Characters;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game.Play
{
    /// <summary>The prompt to press a button.</summary>
    public sealed partial class LevelPlay
    {
        /// <remarks>
        /// <see langword="null"/> while the picture has faded out entirely.
        /// </remarks>
        public PromptPicture? Prompt => prompt.Alpha > 0 ? prompt : null;

        /// <summary>
        /// For example, a type with value 3 gives "#interact_03". The invariant culture keeps the
        /// digits the same in every locale.
        /// </summary>
        public static string InteractKey(InteractType type) => "#interact_" + ((int)type).ToString("D2",
            CultureInfo.InvariantCulture);

        const float BossFightWidth = 0.8f;
        /// <summary>
        /// Alpha per second, so a full fade in or out takes a third of a second.
        /// </summary>
        public const float PromptFade = 3;

        /// <summary>The button's intensity after a boost while breaking free.</summary>
        public const float PromptButtonDimmed = 0.5f;

        PromptPicture prompt;
        float promptButton = 1;

        /// <summary>Whether this frame's prompt is the one for breaking free.</summary>
        bool breakingFree;
        bool ownsSounds;

        /// <returns>Exponential decay towards 1 from <paramref name="glow"/>.</returns>
        /// <remarks>A rate, so the settling is the same at 30 fps and 144 fps.</remarks>
        public static float ButtonGlow(float glow, float dt) => 1 + (glow - 1) * MathF.Pow(0.001f, dt);

        void StepPrompt(float dt, ControlFrame? input, bool padded)
        {
            // Cleared before PromptFor, which sets it only for the breaking-free prompt.
            breakingFree = false;
            var desired = PromptFor(input, padded);
            // This runs after PromptFor, so a boost dimmed this frame already gets one step of
            // easing.
            promptButton = ButtonGlow(promptButton, dt);
            // With no prompt due, the last picture stays and only its alpha falls, so the text
            // remains visible while fading out.
            prompt = desired is { } shown
                ? shown with
                {
                    ButtonIntensity = breakingFree ? promptButton : 1,
                    Alpha = Math.Min(1, prompt.Alpha + PromptFade * dt)
                }
                : prompt with { Alpha = Math.Max(0, prompt.Alpha - PromptFade * dt) };
        }
        
        /// <summary>The prompt due this frame: breaking free of a grip, or talking to the character aimed at.</summary>
        PromptPicture? PromptFor(ControlFrame? input, bool padded)
        {
            if (Dialogs is not { } dialogs || Strings is not { } strings || dialogs.IsAwaitingInput || dialogs.CanAdvance(Player)
                || IsInCutscene || !Level.Level.Stage.IsUiEnabled || Player.Avatar is not { } avatar || avatar.IsDead
                || Scene?.Scripts is not { } scripts) return null;
            if (avatar.IsGripped)
            {
                // Each frame with boosts dims the button again.
                if (avatar.Boosts > 0) promptButton = PromptButtonDimmed;
                breakingFree = true;
                string ropeLine = strings.Get(InteractKey(InteractType.BreakFree));
                // The pad prompt is anchored at the avatar in the world. The keyboard prompt is
                // anchored at the mouse on screen.
                if (padded)
                    return new PromptPicture(ropeLine, null, ToXna(avatar.Position), prompt.Alpha, '\u0325', 1);
                // With neither a pad nor keyboard input, there is no prompt.
                return input is { } pc
                    ? new PromptPicture(ropeLine, new Vector2(pc.Mouse.X, pc.Mouse.Y), null, prompt.Alpha,
                        SpaceBarGlyph, 1)
                    : null;
            }
            // The pad aims at what is ahead of the avatar, the mouse at what it hovers.
            var hovered = padded ? ControlTargets.Ahead(avatar, scripts) as Character : Controls.Hovered as Character;
            if (hovered is null || (!padded && !input.HasValue)) return null;
            // A spoken reply carries its own icon.
            var icon = dialogs.Run(hovered.Dialog)?.Peek?.Definition.IconText is { } spoken and not InteractType.None
                ? spoken : InteractType.Talk;
            string line = strings.Get(InteractKey(icon));
            if (!padded)
            {
                var mouse = input.Value.Mouse;
                return new PromptPicture(line, new Vector2(mouse.X, mouse.Y), null, prompt.Alpha, null, 1);
            }
            return new PromptPicture(line, null, ToXna(avatar.Position), prompt.Alpha, '\u0326', 1);
        }
    }
}
