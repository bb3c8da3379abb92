/*
 * ElementQueue is used as a value: Conjure returns a new queue and whether the element was added,
 * and can also fill a list of QueueChange records describing cancels and merges. Combine sums the
 * entries into a spell with per-element amounts, a combined element flag and a spell type.
 */
using TelreLin.Gameplay.Spells;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>The element queue: conjuring, cancelling, combining, a full row, and the spell it makes.</summary>
public class SpellQueueTests
{
    /// <summary>
    /// Folds the elements into the queue starting from Empty and keeps only the queue from each
    /// step, dropping the added flag.
    /// </summary>
    private static ElementQueue Queue(params Elements[] elements) =>
        elements.Aggregate(ElementQueue.Empty, (queue, element) => queue.Conjure(element).Queue);

    [Fact]
    public void Queued_elements_combine_into_one_spell_of_the_type_they_make()
    {
        // Two fires and one arcane give Fire 2 and Arcane 1, an element of both flags, and the
        // Beam type.
        var spell = Queue(Elements.Fire, Elements.Fire, Elements.Arcane).Combine();

        Assert.Equal(2f, spell.Fire);
        Assert.Equal(1f, spell.Arcane);
        Assert.Equal(Elements.Fire | Elements.Arcane, spell.Element);
        Assert.Equal(SpellType.Beam, spell.Type);
    }

    [Theory]
    [InlineData(Elements.Fire, Elements.Cold)]
    [InlineData(Elements.Arcane, Elements.Life)]
    [InlineData(Elements.Lightning, Elements.Earth)]
    [InlineData(Elements.Shield, Elements.Shield)]
    public void Opposites_cancel_each_other_out(Elements first, Elements second)
    {
        var changes = new List<QueueChange>();
        // Poison comes first, so only the second element's opposite is taken out and the poison is
        // left.
        var (queue, added) = Queue(Elements.Poison, first).Conjure(second, false, changes);

        // Only the poison is left; the newcomer took its opposite with it.
        Assert.False(added);
        Assert.Equal([Elements.Poison], queue.Entries.Select(e => e.Element));
        Assert.Contains(new QueueCancelled(2, 1), changes);
    }

    [Fact]
    public void Water_melts_into_one_entry_with_fire_and_with_cold()
    {
        var changes = new List<QueueChange>();
        // Water and fire merge into one steam entry; the merge is not counted as added, and the
        // change record points at slot 0.
        var (steam, merged) = Queue(Elements.Water).Conjure(Elements.Fire, false, changes);
        // The order does not matter: cold first and water after still melts into a single ice
        // entry.
        var ice = Queue(Elements.Cold, Elements.Water);

        Assert.False(merged);
        Assert.Equal(1, steam.Count);
        Assert.Equal(Elements.Steam, steam.Entries[0].Element);
        Assert.Contains(changes, c => c is QueueMerged { Target: 0 });
        Assert.Equal(1, ice.Count);
        Assert.Equal(Elements.Ice, ice.Entries[0].Element);
    }

    [Fact]
    public void A_full_queue_refuses_what_does_not_react_unless_lightning_takes_precedence()
    {
        // Five entries fill the queue, so another arcane is refused and the very same instance
        // comes back.
        var full = Queue(Elements.Arcane, Elements.Arcane, Elements.Fire, Elements.Fire, Elements.Shield);

        var (refused, added) = full.Conjure(Elements.Arcane);
        // Life cancels one of the arcanes, leaving four entries.
        var (cancelled, _) = full.Conjure(Elements.Life);
        // With precedence, lightning is placed in the last slot, index 4, of the full queue.
        var (stolen, _) = full.Conjure(Elements.Lightning, lightningPrecedence: true);

        Assert.False(added);
        Assert.Same(full, refused);
        Assert.Equal(4, cancelled.Count);
        Assert.Equal(Elements.Lightning, stolen.Entries[4].Element);
    }

    [Fact]
    public void Conjuring_more_than_one_element_at_once_throws()
    {
        // Conjure takes one element at a time; a value with two flags throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ElementQueue.Empty.Conjure(Elements.Fire | Elements.Water));
    }
}
