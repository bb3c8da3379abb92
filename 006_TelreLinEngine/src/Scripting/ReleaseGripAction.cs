using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Frees characters from grips (<c>&lt;releaseGrip id="..."/&gt;</c>): the one named lets go of
/// whatever it holds and is let go by whatever holds it; with no name, every avatar is.
/// </summary>
public sealed class ReleaseGripAction : ScriptAction
{
    /// <summary>The character to free, "player1" to "player4" included; empty for every avatar.</summary>
    public string Id { get; set; } = "";

    protected override void Execute()
    {
        // An unknown name frees nobody.
        IEnumerable<Character> freed = Id.Length > 0
            ? ScriptTargets.Named(Scene, Id) is { } named ? new[] { named } : Array.Empty<Character>()
            : ScriptTargets.Avatars(Scene);
        foreach (Character character in freed)
        {
            character.ReleaseAttachedCharacter();
            character.ReleaseFromGripper();
        }
    }
}
