/*
 * Recognizes magicks from a queue of spells by walking a prefix tree keyed on each spell's
 * element. The tree is built once from the Sequences table: each sequence is walked from the root,
 * creating nodes as needed, and its last node is tagged with the magick. Recognize needs the whole
 * queue to be one path from the root. Hint keeps going past dead ends by restarting from the root
 * and reports the magick of the last node it reached. Neither method changes the shared tree.
 */
using System.Collections.Frozen;

namespace TelreLin.Gameplay.Spells;

public static class MagickBook
{
    /// <summary>
    /// One-letter aliases keep the table rows short; Z stands for Lightning and T for Steam.
    /// </summary>
    private const Elements E = Elements.Earth, W = Elements.Water, C = Elements.Cold, F = Elements.Fire,
        Z = Elements.Lightning, A = Elements.Arcane, L = Elements.Life, S = Elements.Shield, I = Elements.Ice,
        T = Elements.Steam;


    /// <summary>
    /// Element order matters because each sequence is a path through the tree. One sequence can be
    /// a prefix of another, as Revive [L, Z] is of SPhoenix [L, Z, F], so a node can both carry a
    /// magick and have children.
    /// </summary>
    public static IReadOnlyDictionary<MagickType, IReadOnlyList<Elements>> Sequences { get; } =
        new Dictionary<MagickType, IReadOnlyList<Elements>>
        {
            [MagickType.Revive] = [L, Z],
            [MagickType.Grease] = [W, E, L],
            [MagickType.Haste] = [Z, A, F],
            [MagickType.Invisibility] = [A, S, T, A],
            [MagickType.Teleport] = [Z, A, Z],
            [MagickType.Fear] = [C, A, S],
            [MagickType.Charm] = [L, S, E],
            [MagickType.ThunderB] = [T, Z, A, Z],
            [MagickType.Rain] = [W, T],
            [MagickType.Tornado] = [E, T, W, T],
            [MagickType.Blizzard] = [C, I, C],
            [MagickType.MeteorS] = [F, E, T, E, F],
            [MagickType.Conflagration] = [T, F, T, F, T],
            [MagickType.ThunderS] = [T, T, Z, A, Z],
            [MagickType.TimeWarp] = [C, S],
            [MagickType.Vortex] = [I, A, I, S, I],
            [MagickType.SUndead] = [I, E, A, C],
            [MagickType.SElemental] = [A, S, E, T, A],
            [MagickType.SDeath] = [A, C, I, C, A],
            [MagickType.SPhoenix] = [L, Z, F],
            [MagickType.Nullify] = [A, S],
            [MagickType.Corporealize] = [A, T, Z, S, A],
            [MagickType.CTD] = [Z, Z, F, L],
            [MagickType.Napalm] = [T, E, L, F, F],
            [MagickType.Portal] = [T, Z, S],
            [MagickType.TractorPull] = [E, A],
            [MagickType.ProppMagick] = [F, T, A],
            [MagickType.Levitate] = [T, A, T],
            [MagickType.ChainLightning] = [Z, Z, Z],
            [MagickType.Confuse] = [A, S, Z],
            [MagickType.Wave] = [E, T, E, T, E],
            [MagickType.PerformanceEnchantment] = [L, F, Z, F, L],
            [MagickType.JudgementSpray] = [I, I, A, S],
            [MagickType.Amalgameddon] = [A, W, Z],
        }.ToFrozenDictionary();


    private sealed class Node
    {
        private const int ChildCount = 11;

        /// <summary>
        /// Slots are indexed by ElementIndex.Of and filled only on first use by ChildOrNew.
        /// </summary>
        private readonly Node?[] children = new Node?[ChildCount];

        public MagickType Magick { get; set; }

        public Node? Child(Elements element)
        {
            // None and any index past the array both mean no child, so the walk ends there instead
            // of throwing.
            if (element == Elements.None)
                return null;

            var index = ElementIndex.Of(element);
            return index < ChildCount ? children[index] : null;
        }

        public Node ChildOrNew(Elements element)
        {
            ref var slot = ref children[ElementIndex.Of(element)];
            // An existing child is reused, so sequences that share a prefix also share nodes.
            return slot ?? (slot = new Node());
        }
    }

    /// <summary>
    /// This must stay after Sequences: static initializers run in textual order, and Build reads
    /// that table.
    /// </summary>
    private static readonly Node Root = Build();


    public static MagickType Recognize(IReadOnlyList<Spell> queue)
    {
        ArgumentNullException.ThrowIfNull(queue);

        var node = Root;
        foreach (var spell in queue)
        {
            node = node.Child(spell.Element);
            if (node is null)
                return MagickType.None;
        }

        // An empty queue returns the root's Magick. A queue that stops partway along a path
        // returns that node's Magick, which is the enum's default unless some sequence ends there.
        return node.Magick;
    }

    public static MagickType Hint(IReadOnlyList<Spell> queue)
    {
        ArgumentNullException.ThrowIfNull(queue);

        var node = Root;
        var best = MagickType.None;
        foreach (var spell in queue)
        {
            // At a dead end the magick of the node reached so far is kept, and the walk resumes at
            // the root with the next spell; the failing spell is not retried from the root. For
            // example, [L, Z, E] reaches Revive, E has no child there, and the result is Revive.
            if (node.Child(spell.Element) is not { } next)
            {
                var longest = node.Magick;
                (node, best) = (Root, longest);
            }
            else
            {
                var longest = next.Magick;
                (node, best) = (next, longest);
            }
        }

        return best;
    }

    private static Node Build()
    {
        var root = new Node();
        foreach (var (magick, sequence) in Sequences)
            sequence.Aggregate(root, (node, element) => node.ChildOrNew(element)).Magick = magick;

        return root;
    }
}
