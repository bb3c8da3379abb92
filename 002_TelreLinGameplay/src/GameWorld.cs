using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Liquids;
using TelreLin.Physics;

namespace TelreLin.Gameplay;

/// <summary>
/// The world a level is played in: its physics, its entities and the liquids they wade through,
/// with the session whose players take part. The level's scenes come and go over one world; a
/// tick moves all of it by one step.
/// </summary>
public sealed class GameWorld : IDisposable
{
    /// <summary>Makes an empty world for <paramref name="session"/>; without one, no players take part.</summary>
    public GameWorld(GameSession? session = null)
    {
        Session = session;
        // The entities find the players, their avatars and what they may cast through the session.
        Entities = new EntityManager { Session = session };
    }

    /// <summary>The game being played, or null for a world nobody plays in (a preview, a test).</summary>
    public GameSession? Session { get; }

    /// <summary>The bodies and the level's meshes.</summary>
    public PhysicsWorld Physics { get; } = new();

    /// <summary>Everything that lives in the world: characters, items, props, missiles.</summary>
    public EntityManager Entities { get; }

    /// <summary>
    /// The liquids of the scene being played. They are the entities' own list, so what a scene puts
    /// here is what the characters wade through and what spells freeze.
    /// </summary>
    public List<Liquid> Liquids => Entities.Liquids;

    /// <summary>
    /// Whether the physics stands still (a dialog holding the players); the entities and their
    /// minds still run.
    /// </summary>
    public bool IsPhysicsFrozen { get; set; }

    /// <summary>
    /// Moves the world on by <paramref name="dt"/> seconds of real time. Time runs slower while a
    /// magick slows it (<see cref="EntityManager.TimeModifier"/>, <see cref="EntityManager.TimeMultiplier"/>):
    /// the step everything takes is the real one times both.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="dt"/> is not a positive time.</exception>
    public void Tick(float dt)
    {
        float step = dt * Entities.TimeModifier * Entities.TimeMultiplier;
        // The grid is bucketed first, so the minds and the entities query where things stand now.
        Entities.RebuildGrid();
        Entities.Minds.Update(step);
        Entities.Update(step);
        // The bodies move after the entities have steered them.
        if (!IsPhysicsFrozen)
        {
            // Each character's body takes its conditions and is driven for the step, and after it
            // the character answers for what its contacts did and wades in the liquid they found.
            var characters = Entities.Entities.OfType<Character>().Where(c => !c.Body.Body.IsRemoved).ToList();
            foreach (Character character in characters)
            {
                character.PrepareStep();
                character.Body.BeforeStep(step);
            }
            Physics.Step(step);
            foreach (Character character in characters)
            {
                character.ApplyPhysics(character.Body.AfterStep());
                character.Wade(step);
            }
        }
        foreach (Liquid liquid in Liquids)
        {
            liquid.Step(step);
        }
        // The dead leave last, so every one of them has had its final update.
        Entities.RemoveDead();
    }

    /// <summary>Destroys the physics; the world cannot be ticked afterwards.</summary>
    public void Dispose() => Physics.Dispose();
}
