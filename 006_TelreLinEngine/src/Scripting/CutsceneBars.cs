using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using System;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The letterbox bars and their skip prompt, paced against what every scene shares —
/// the cutscene flag on one side, the skip trigger on the other.
/// </summary>
public sealed class CutsceneBars
{
    /// <summary>Seconds a bar takes to slide in or out.</summary>
    public const float SlideTime = 1f;

    /// <summary>How fast the skip prompt fades.</summary>
    public const float PromptFade = 2f;

    /// <summary>0 hidden ..1 fully shown.</summary>
    public float Amount { get; private set; }

    /// <summary>The skip prompt's opacity.</summary>
    public float Prompt { get; private set; }

    /// <summary>Whether from the effects' point of view a cutscene is on.</summary>
    public bool IsInCutscene(ScriptGame game) => game.InCutscene || Amount >= 1f;

    /// <summary>
    /// Call this once per frame. Amount moves by dt/SlideTime, so dt 0.25 covers a quarter of the
    /// slide and four frames take it to full.
    /// </summary>
    public void Update(float dt, ScriptGame game, ScriptStage stage)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(stage);

        if (game.InCutscene)
        {
            // Bars jump to full only when starting from 0, never mid-slide.
            if (stage.CutsceneSkipsBarMove && Amount == 0f)
            {
                Amount = 1f;
            }
            // The prompt fades in only with a skip trigger set and the tip shown. At rate 2 it
            // takes 0.5 s either way.
            Prompt = stage.CutsceneSkipTrigger != 0 && stage.ShowsSkipTip ? MathF.Min(Prompt + PromptFade * dt, 1f) : MathF.Max(Prompt - PromptFade * dt, 0f);
            Amount = MathF.Min(Amount + dt / SlideTime, 1f);
        }
        else if (Amount > 0f)
        {
            Amount = MathF.Max(Amount - dt / SlideTime, 0f);
            if (stage.ShowsSkipTip)
            {
                // Out of a cutscene the prompt fades at 1 per second, half the in-cutscene rate,
                // and only while the tip is shown.
                Prompt = MathF.Max(Prompt - dt, 0f);
            }
        }
        else
        {
            // Once the bars are fully hidden, the prompt resets and the tip flag is cleared.
            Prompt = 0f;
            stage.ShowsSkipTip = false;
        }
    }
}
