using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.AI;

/// <summary>AI Behaviour of spell recovery</summary>
/// <remarks>Replenish ether pools</remarks>
public sealed class SpellRecovery(CastSpellBehaviour last, ElementQueue queue)
    : CastSpellBehaviour(last.Spell with { Elements = [.. queue.Entries.Select(entry => entry.Element)] }, last.Index)
{
    // The recovery is the last spell ability with its word cut to what is queued: the queue then
    // matches it and is complete, so the next Act releases it the way the last spell was cast,
    // and the recovery shares that ability's cooldown slot.

    /// <summary>Useful only while something is still queued and it is the word being recovered.</summary>
    public override bool IsUseful(Agent agent) => agent.Owner.SpellQueue.Count > 0 && Matches(agent.Owner.SpellQueue);
}
