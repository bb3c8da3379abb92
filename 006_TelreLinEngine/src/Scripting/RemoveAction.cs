/*
 * Terminates either the single character whose unique id matches Id or every character that
 * ScriptTargets.InArea returns for the area, type and factions. Replay simply executes again.
 */
using TelreLin.Content.Levels;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

public sealed class RemoveAction : ScriptAction
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Area { get; set; } = "";
    public Factions Factions { get; set; }
    public bool Force { get; set; }

    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        if (this.Id.Length > 0)
        {
            if (Scene.World.Entities.FindByUniqueId(Hash(this.Id)) is Character character)
            {
                // Force clears the flag that would otherwise keep the character alive when it is
                // terminated; the area path never sets this flag.
                if (this.Force)
                    character.CannotDieWithoutExplicitKill = false;
                character.Terminate();
            }
            return;
        }
        // The area path uses overlapping-faction matching (exact false).
        foreach (var c in ScriptTargets.InArea(this.Scene,this.Area,this.Type,this.Factions,false)) c.Terminate();
    }
}
