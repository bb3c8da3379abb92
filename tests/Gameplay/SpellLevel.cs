using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Tests.Gameplay;

/// <summary>
/// A bare level for the spell tests: a world with no ground unless a test lays one and nobody
/// playing, and characters made from a plain template, without animations.
/// </summary>
internal sealed class SpellLevel : IDisposable
{
    public static readonly CharacterTemplate Wizard = new(
        "wizard", Factions.Wizard, 1000f, 1.5f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);

    public static readonly CharacterTemplate Goblin = Wizard with { Id = "goblin", Factions = Factions.Evil };

    public GameWorld World { get; } = new();

    public EntityManager Manager => World.Entities;

    /// <summary>Puts a character of <paramref name="template"/> at <paramref name="at"/> into the level.</summary>
    public Character Spawn(CharacterTemplate template, Vector3 at)
    {
        var character = new Character(template, World.Physics, at, 1, new Random(1));
        Manager.Add(character);
        return character;
    }

    /// <summary>Lays a floor at height 0 under the level, for those tests that stand on it.</summary>
    public void Floor() =>
        World.Physics.AddStaticMesh(0, [new(-50, 0, -50), new(50, 0, -50), new(50, 0, 50), new(-50, 0, 50)], [new(0, 2, 1), new(0, 3, 2)]);

    /// <summary>Runs the level for <paramref name="frames"/> frames of 1/60 s.</summary>
    public void Run(int frames)
    {
        for (var i = 0; i < frames; i++)
            World.Tick(1f / 60f);
    }

    public void Dispose() => World.Dispose();
}
