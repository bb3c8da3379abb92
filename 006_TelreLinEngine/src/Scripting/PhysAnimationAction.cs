using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Plays an animation on a character the level names (<c>&lt;physAnimation id="..." animation="..."/&gt;</c>),
/// at once, over whatever it was playing; the character goes back to its own animations afterwards.
/// </summary>
public sealed class PhysAnimationAction : ScriptAction
{
    /// <summary>The character, "player1" to "player4" included.</summary>
    public string Id { get; set; } = "";

    /// <summary>The animation to play.</summary>
    public string Animation { get; set; } = "";

    /// <summary>An unknown name, or an empty or "none" animation, does nothing.</summary>
    protected override void Execute()
    {
        if (Animation is "" or "none" || ScriptTargets.Named(Scene, Id) is not { } character)
        {
            return;
        }
        character.ForceAnimation(Animation);
    }
}
