using System;
using System.Collections.Generic;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Owns every live <see cref="Agent"/> and ticks them; a per-frame window thinks up to 20 of
/// them each tick.
/// </summary>
public sealed class AiManager
{
    /// <summary>How many agents take a full think per tick.</summary>
    public const int PerFrame = 20;

    /// <summary>
    /// Whether the local game is authoritative — thinking and state machines run here only when true.
    /// </summary>
    public bool IsHost { get; set; } = true;

    private readonly List<Agent> agents = new();

    public IReadOnlyList<Agent> Agents => agents;

    /// <summary>
    /// Invoked when an agent signals a trigger, with the trigger id.
    /// </summary>
    public event Action<Agent, int>? TriggerRaised;

    internal void Raise(Agent agent, int trigger) => TriggerRaised?.Invoke(agent, trigger);

    // Next index to think from; the window walks the list round-robin, and `thinking` is a
    // reusable snapshot of the agents thinking this frame.
    private int window;
    private Agent[] thinking = Array.Empty<Agent>();
    private float stuck;

    /// <summary>
    /// <c>true</c> while any agent has a target. Refreshed at the end of <see cref="Update"/>.
    /// </summary>
    public bool Threat { get; private set; }

    internal void Add(Agent agent)
    {
        // Duplicates are refused so an agent passes only once per Update; the check is a linear
        // scan of the list.
        if (!agents.Contains(agent)) agents.Add(agent);
    }

    internal void Remove(Agent agent) => agents.Remove(agent);

    /// <summary>
    /// Accumulates the single stuck counter and returns its value; it goes back to zero only
    /// through <see cref="ResetStuck"/>.
    /// </summary>
    internal float Stuck(float dt) => stuck += dt;

    internal void ResetStuck() => stuck = 0f;

    /// <summary>Thinks a window of agents, then advances every agent's state machine.</summary>
    public void Update(float dt)
    {
        var inEncounter = false;

        // Thinking and the state machines run only on the host.
        if (IsHost && agents.Count > 0)
        {
            // Advance the window and snapshot up to PerFrame agents into the reusable array. Thinking
            // may remove agents, so the list is not iterated directly. `thinking` is cleared as it is
            // consumed, so no agent reference stays rooted past the frame.
            window = (window + PerFrame) % agents.Count;
            // With fewer agents than PerFrame the whole list thinks every tick, each agent once.
            // With 50 agents the window starts at 20, 40, 10, 30, then 0.
            var count = Math.Min(PerFrame, agents.Count);
            // The array is always sized to PerFrame and count never exceeds PerFrame, so it is
            // allocated at most once.
            if (thinking.Length < count) thinking = new Agent[PerFrame];
            for (var i = 0; i < count; i++)
            {
                thinking[i] = agents[(i + window) % agents.Count];
            }

            for (var i = 0; i < count; i++)
            {
                var agent = thinking[i];
                // An agent whose owner has no manager does not think, but its slot is still
                // cleared below.
                if (agent.Owner.Manager is not null) agent.Think();
                thinking[i] = null!;
            }

            // Pass must not add or remove agents, because this loop enumerates the live list and
            // List throws when it changes mid-enumeration.
            foreach (var agent in agents)
            {
                agent.Pass(dt);
                inEncounter |= agent.CurrentTarget is not null;
            }
        }

        // On a client, or with no agents, Threat is always false.
        Threat = inEncounter;
    }

    /// <summary>
    /// Creates the agent a character's template calls for: only templates with an <c>Ai</c>
    /// profile other than <c>None</c> get one.
    /// </summary>
    internal static Agent? For(Character character)
    {
        var profile = character.Template.Ai;
        return profile is null || profile == AiProfile.None ? null : new Agent(character, profile);
    }
}
