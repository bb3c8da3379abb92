using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Marks a checkpoint (<c>&lt;triggerCheckpoint spawnPoint="..." ignore="a,b"/&gt;</c>): the level
/// remembers this moment and dead players come back to it, at the spawn point's locators or,
/// without one, where the avatars stand now.
/// </summary>
public sealed class TriggerCheckpointAction : ScriptAction
{
    private int[] ignored = [];

    /// <summary>The spawn point's name without its player suffix: locators "name0" to "name3".</summary>
    public string SpawnPoint { get; set; } = "";

    /// <summary>Triggers, comma-separated, that go back to unfired when the checkpoint is restored.</summary>
    public string Ignore { get; set; } = "";

    /// <summary>Whether the checkpoint is also saved to disk.</summary>
    public bool SaveToDisk { get; set; } = true;

    /// <summary>Whether a checkpoint fairy appears to show it.</summary>
    public bool SpawnFairy { get; set; }

    /// <summary>The ignored names are split and hashed once; entries are trimmed and empty ones dropped.</summary>
    public override void Initialize() => ignored = Ignore
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(Hash).ToArray();

    protected override void Execute()
    {
        List<Matrix4x4> marks = [];
        if (SpawnPoint.Length > 0)
        {
            // Player n's mark is locator n; a missing locator is left out, so the players after it
            // move down a mark.
            for (int i = 0; i < 4; i++)
            {
                if (Scene.Places.LocatorTransform(Hash(SpawnPoint + i)) is { } mark)
                {
                    marks.Add(mark);
                }
            }
        }
        else
        {
            // Each avatar's own place and heading, in the players' order.
            foreach (Character avatar in ScriptTargets.Avatars(Scene))
            {
                marks.Add(Matrix4x4.CreateWorld(avatar.Position, avatar.Body.Facing, Vector3.UnitY));
            }
        }
        Scene.Stage.Request(new CheckpointRequest(marks, ignored, SaveToDisk, SpawnFairy));
    }
}
