/*
 * Gathers what the HUD draws into one object: lists of speech boxes, health bars, queues, element
 * keys and floating numbers, plus optional single pictures such as the top bar, wheel, letterbox,
 * prompt, tutorial and title. The record structs are immutable snapshots of one element each.
 * Clear empties every list and nulls every optional picture.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Rendering;

public sealed class GuiPictures
{
    public float Scale { get; set; } = 1f;

    public List<SpeechBoxPicture> Boxes { get; } = [];
    public List<HealthBarPicture> Bars { get; } = [];
    public List<QueuePicture> Queues { get; } = [];
    public List<ElementKey> Keys { get; } = [];
    public List<FloatingNumber> Numbers { get; } = [];

    public TopBarPicture? TopBar { get; set; }
    /// <summary>
    /// Keeps a 3D point and its icons in one nullable tuple, so both are set or cleared together.
    /// </summary>
    public (Vector3 wheel, List<WheelIcon> icons)? Wheel { get; set; }
    public (float bottom, float top, string title)? Letterbox { get; set; }
    public PromptPicture? Prompt { get; set; }
    public TutorialPicture? Tutorial { get; set; }
    public TitlePicture? Title { get; set; }

    /// <summary>
    /// Scale is not reset here, so a value that has been set survives clearing.
    /// </summary>
    public void Clear()
    {
        Boxes.Clear();
        Bars.Clear();
        Queues.Clear();
        Keys.Clear();
        TopBar = null;
        Numbers.Clear();
        Wheel = null;
        Letterbox = null;
        Prompt = null;
        Tutorial = null;
        Title = null;
    }
}

public readonly record struct TutorialPicture(
    float Dark,
    string Hint,
    HintPosition Position,
    float HintAlpha,
    string Dialog,
    Elements Element,
    MagickType Magick,
    float DialogAlpha,
    float Scale,
    Vector2? Size)
{
    /// <summary>
    /// These init-only members have defaults, so callers can set them in an initializer without
    /// changing the positional constructor. Letters starts as an empty string, not null.
    /// </summary>
    public HintAnimations Clip { get; init; } = HintAnimations.None;
    public float ClipTime { get; init; } = 0f;
    public bool Pad { get; init; } = false;
    public string Letters { get; init; } = "";
}


public readonly record struct SpeechBoxPicture(string Text, int Visible, string Name, float Scale, Vector3? At, Vector2? OnScreen, Point MinSize, bool ForceOnScreen, bool Cutscene);

/// <summary>
/// A title card as it shows this frame: its texts as read out, how much of it shows, where it stands across
/// the screen ('l', 'c' or 'r') and whether it is a boss's.
/// </summary>
public readonly record struct TitlePicture(string? Title, string? SubTitle, float Alpha, char Alignment, bool Boss);

/// <summary>
/// Button and ButtonIntensity are optional, so a prompt needs only its first four values. Intensity
/// defaults to 1.
/// </summary>
public readonly record struct PromptPicture(
    string Text,
    Vector2? Mouse,
    Vector3? Avatar,
    float Alpha,
    char? Button = null,
    float ButtonIntensity = 1f);
