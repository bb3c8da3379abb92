namespace TelreLin.Engine.Input;

/// <summary>
/// The functions a game pad drives, each read off one input in <see cref="PadBindings"/>.
/// </summary>
/// <remarks>
/// <see cref="PadBindings"/> indexes its table by the numeric value, so the
/// values run from zero without gaps, in the order of that table. The plain
/// button names (<see cref="A"/>, <see cref="B"/>, <see cref="Y"/>) are the
/// buttons as dialogs, cutscenes and hints read them, apart from what they do in play.
/// </remarks>
public enum ControllerFunction
{
    /// <summary>Walking right: the left stick's right half.</summary>
    Move_Right,

    /// <summary>Walking up the screen: the left stick's upper half.</summary>
    Move_Up,

    /// <summary>Walking left: the left stick's left half.</summary>
    Move_Left,

    /// <summary>Walking down the screen: the left stick's lower half.</summary>
    Move_Down,

    /// <summary>The A button, to go on (a dialog, a cutscene).</summary>
    A,

    /// <summary>The B button, to go back or skip.</summary>
    B,

    /// <summary>Drawing a spell rightward: the right stick's right half.</summary>
    Spell_Right,

    /// <summary>Drawing a spell upward: the right stick's upper half.</summary>
    Spell_Up,

    /// <summary>Drawing a spell leftward: the right stick's left half.</summary>
    Spell_Left,

    /// <summary>Drawing a spell downward: the right stick's lower half.</summary>
    Spell_Down,

    /// <summary>Selects the next magick.</summary>
    Magick_Next,

    /// <summary>Selects the previous magick.</summary>
    Magick_Prev,

    /// <summary>Attacks with the weapon in hand.</summary>
    Attack,

    /// <summary>The special cast: the queued spell on oneself.</summary>
    Special,

    /// <summary>Blocks while held.</summary>
    Block,

    /// <summary>Uses, picks up or talks to what is ahead.</summary>
    Interact,

    /// <summary>Boosts.</summary>
    Boost,

    /// <summary>Casts the queued spell as a force while held.</summary>
    Cast_Force,

    /// <summary>Casts the queued spell on the area while held.</summary>
    Cast_Area,

    /// <summary>The Y button, as hints read it.</summary>
    Y,

    /// <summary>Casts the selected magick.</summary>
    Cast_Magick,

    /// <summary>The Start button: pauses, skips a cutscene.</summary>
    Start,

    /// <summary>The Back button: skips a cutscene.</summary>
    Back,

    /// <summary>Shows the spell wheel while held.</summary>
    Spell_Wheel,
}
