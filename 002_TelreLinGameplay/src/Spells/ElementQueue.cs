namespace TelreLin.Gameplay.Spells
{
    using System.Collections.Immutable;

    /// <summary>
    /// What a caster is holding ready: a fixed row of incoming elements, one window wide.
    /// </summary>
    /// <remarks>
    /// A full row takes a new element only where it reacts with one already there, or, given
    /// precedence, as a lightning replacing the latest entry that is not already lightning.
    /// </remarks>
    public sealed class ElementQueue
    {
        /// <summary>
        /// The rows a player holds.
        /// </summary>
        public const int PlayerCapacity = 5;

        /// <summary>
        /// An empty queue with the player's five rows.
        /// </summary>
        /// <remarks>
        /// Shared: a queue never changes, so nothing will ever be written to it.
        /// </remarks>
        public static ElementQueue Empty { get; } = new(PlayerCapacity);

        /// <summary>
        /// Creates an empty queue of a capacity.
        /// </summary>
        /// <param name="capacity">The count of rows.</param>
        public ElementQueue(int capacity) : this(capacity, ImmutableArray<Spell>.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementQueue"/> class.
        /// </summary>
        /// <param name="capacity">The count of rows.</param>
        /// <param name="entries">The entries, in order.</param>
        private ElementQueue(int capacity, ImmutableArray<Spell> entries)
        {
            // A capacity under one throws, so every queue has at least one row.
            ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

            this.Capacity = capacity;
            this.Entries = entries;
        }

        /// <summary>
        /// Gets the count of rows the queue holds.
        /// </summary>
        public int Capacity { get; }

        /// <summary>
        /// Gets the entries, in conjuring order with the first conjured first.
        /// </summary>
        public ImmutableArray<Spell> Entries { get; }

        /// <summary>
        /// Gets the number of entries.
        /// </summary>
        public int Count => this.Entries.Length;

        /// <summary>
        /// Conjures one element into the queue, reacting at once.
        /// </summary>
        /// <param name="element">The element. It is one element at a time.</param>
        /// <param name="lightningPrecedence">Whether a lightning steals the row of something that
        /// is not one when it is full.</param>
        /// <param name="changes">The events, appended to when given.</param>
        /// <returns>The new queue and whether the queue holds one more entry for it.</returns>
        public (ElementQueue Queue, bool Added) Conjure(Elements element, bool lightningPrecedence = false, List<QueueChange>? changes = null)
        {
            // Zero, several bits, or a bit past the eleventh is rejected before anything is
            // reported.
            if (!ElementIndex.IsSingle(element))
            {
                throw new ArgumentOutOfRangeException(nameof(element), element, "conjure one element at a time");
            }

            return this.Add(Spell.Of(element), lightningPrecedence, changes);
        }

        /// <summary>
        /// Adds a spell to the queue, reacting at once: an opposite cancels with the other
        /// element, a matching revertable one turns it into another, and a combinable one melts
        /// into it.
        /// </summary>
        /// <remarks>
        /// Order matters: opposites are checked first, then revertable, then combinable.
        /// </remarks>
        /// <param name="entry">The spell to add.</param>
        /// <param name="lightningPrecedence">Whether a lightning steals the row of something that
        /// is not one when it is full.</param>
        /// <param name="changes">The events, appended to when given.</param>
        /// <returns>The new queue and whether the queue holds one more entry for it.</returns>
        public (ElementQueue Queue, bool Added) Add(Spell entry, bool lightningPrecedence = false, List<QueueChange>? changes = null)
        {
            var list = this.Entries.ToList();

            /* Every conjuring reports, whatever it came to, also an entry the row could not take. */
            changes?.Add(new QueueAdded(entry.Element));

            bool added;

            if (list.Count < this.Capacity)
            {
                /* The spell joins the row, which then reacts. */
                list.Add(entry);
                // Reacting can remove rows, so the count may end lower than before.
                Normalize(list, changes);
                added = true;
            }
            else
            {
                added = AddToFull(list, entry, lightningPrecedence, changes);
            }

            // A refused spell returns this same instance.
            var queue = added ? new ElementQueue(this.Capacity, list.ToImmutableArray()) : this;

            // True only when the row grew by exactly one. A spell that cancels or merges, or a
            // lightning that replaces a row, reports false even though the queue changed: fire
            // into a queue holding one cold leaves it empty and false.
            return (queue, list.Count == this.Count + 1);
        }

        /// <summary>
        /// Loads a queue with a magick alone, replacing whatever was there.
        /// </summary>
        /// <param name="magick">The magick.</param>
        /// <returns>The new queue.</returns>
        public ElementQueue WithMagick(MagickType magick)
        {
            if (magick <= MagickType.None || magick == MagickType.NrOfMagicks)
            {
                throw new ArgumentOutOfRangeException(nameof(magick), magick, "not a magick");
            }

            // Capacity is kept; earlier entries are dropped, not reacted with.
            return new ElementQueue(this.Capacity, new[] { Spell.OfMagick(magick) }.ToImmutableArray());
        }

        /// <summary>
        /// Empties the queue, keeping its capacity.
        /// </summary>
        /// <returns>The new queue, this one when it was empty already.</returns>
        public ElementQueue Cleared() =>
            this.Count == 0 ? this : new ElementQueue(this.Capacity);

        /// <summary>
        /// Combines the queue's entries into one spell, each entry added to the ones already
        /// there, oldest first; a magick at the front is returned as it is.
        /// </summary>
        /// <returns>The combined spell, none for an empty queue.</returns>
        public Spell Combine()
        {
            if (this.Count == 0)
            {
                // The default spell stands for nothing to cast.
                return default;
            }

            /* A queue of elements sums its entries; a magick is cast as it stands. */
            return this.Entries[0].Magick == MagickType.None
                ? this.Entries.Skip(1).Aggregate(this.Entries[0], (sum, entry) => sum + entry)
                : this.Entries[0];
        }

        /// <summary>
        /// Cancels and combines the queue's rows until no more react.
        /// </summary>
        /// <param name="list">The entries, oldest first.</param>
        /// <param name="changes">The events, appended to when given.</param>
        private static void Normalize(List<Spell> list, List<QueueChange>? changes)
        {
            /*
             * Opposites first.
             * Pairs come out from the newest entry back, the new one matching first.
             */
            for (var i = list.Count - 1; i >= 0; i--)
            {
                // Only older entries are searched, and the newer element is passed first to the
                // relation.
                var match = FindFrom(list, i - 1, list[i].Element, ElementRelations.Opposites);

                if (match >= 0)
                {
                    // Both indexes are reported as they stood before removal.
                    changes?.Add(new QueueCancelled(i, match));
                    list.RemoveAt(i);
                    list.RemoveAt(match);
                    // Both removed rows sat at or below i, so this extra step lands on the next
                    // older entry still there. With the match at i-1, row i-2 is untouched; with
                    // one further back, the old i-1 has shifted down to i-2.
                    i--;
                }
            }

            /* Revertable before combinable. */
            Merge(list, ElementRelations.Revertable, changes);
            // Each pass runs once, so a row made by combining is not looked at again for opposites
            // or reverting.
            Merge(list, ElementRelations.Combinable, changes);
        }

        /// <summary>
        /// Melts each entry into the most recent earlier one it relates to: `x = x + xi`.
        /// </summary>
        /// <param name="list">The entries, oldest first.</param>
        /// <param name="related">Which elements reach each other.</param>
        /// <param name="changes">The events, appended to when given.</param>
        private static void Merge(List<Spell> list, Func<Elements, Elements, bool> related, List<QueueChange>? changes)
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var match = FindFrom(list, i - 1, list[i].Element, related);

                if (match >= 0)
                {
                    // The newer entry is the left of the sum. The merged row keeps the older
                    // position and may merge again when the loop reaches it.
                    list[match] = list[i] + list[match];
                    // Reports the resulting element with the indexes from before removal.
                    changes?.Add(new QueueMerged(list[match].Element, i, match));
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds a spell when the queue is at its capacity: it is taken only where it reacts with a
        /// row or, given precedence, as a lightning replacing a non-lightning row.
        /// </summary>
        /// <param name="list">The entries, oldest first.</param>
        /// <param name="spell">The spell.</param>
        /// <param name="lightningPrecedence">Whether a lightning steals a non-lightning row.</param>
        /// <param name="changes">The events, appended to when given.</param>
        /// <returns>Whether anything was added.</returns>
        private bool AddToFull(List<Spell> list, Spell spell, bool lightningPrecedence, List<QueueChange>? changes)
        {
            // FindFrom caps the search at the list's end anyway.
            var last = this.Capacity - 1;

            var index = FindFrom(list, last, spell.Element, ElementRelations.Opposites);

            if (index >= 0)
            {
                // The incoming spell is reported at the index Capacity, one past the last row, and
                // is never stored: the opposite row goes and the queue shrinks by one.
                changes?.Add(new QueueCancelled(this.Capacity, index));
                list.RemoveAt(index);
                return true;
            }

            // Revertable is sought across the whole row before combinable, so a revert with an
            // older row wins over a combine with a newer one.
            index = FindFrom(list, last, spell.Element, ElementRelations.Revertable);

            if (index < 0)
            {
                index = FindFrom(list, last, spell.Element, ElementRelations.Combinable);
            }

            if (index >= 0)
            {
                // The incoming spell is the left of the sum, as in Merge, and the merged row is
                // not reacted again.
                list[index] = spell + list[index];
                changes?.Add(new QueueMerged(list[index].Element, this.Capacity, index));
                return true;
            }

            if (lightningPrecedence)
            {
                // The newest row that is not lightning is overwritten with a plain lightning; a
                // row made only of lightning leaves the spell refused.
                index = list.FindLastIndex(last, e => e.Element != Elements.Lightning);

                if (index >= 0)
                {
                    list[index] = Spell.Of(Elements.Lightning);
                    changes?.Add(new QueueMerged(Elements.Lightning, this.Capacity, index));
                    return true;
                }
            }

            // Refused: the list is untouched and Add returns this instance.
            return false;
        }

        /// <summary>
        /// Finds the most recent entry up to an index that relates to an element.
        /// </summary>
        /// <param name="list">The entries, oldest first.</param>
        /// <param name="last">The last index to look at.</param>
        /// <param name="element">The element the new spell melts into.</param>
        /// <param name="related">Which elements reach each other.</param>
        /// <returns>The index, -1 for none.</returns>
        private static int FindFrom(List<Spell> list, int last, Elements element, Func<Elements, Elements, bool> related)
        {
            // Min keeps a last index past the end in range; a negative one finds nothing.
            for (var i = Math.Min(last, list.Count - 1); i >= 0; i--)
            {
                if (related(element, list[i].Element))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
