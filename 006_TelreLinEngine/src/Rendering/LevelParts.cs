using Microsoft.Xna.Framework;
using TelreLin.Content.Magicka;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>How a level's animated parts present: each part's rest matrix is the
/// product of its own first pose and its parent's rest, and a part's move is its
/// unrest matrix times its current matrix.</summary>
public static class LevelParts
{
    /// <summary>Every batch of every part in part-tree order at each part's rest
    /// placement — the visible meshes and the liquids, each tagged with its part's
    /// index; liquids keyed by part.</summary>
    public static IReadOnlyList<LevelBatch> Batches(IReadOnlyList<AnimatedLevelPartContent> parts, IReadOnlyList<object> shared)
    {
        ArgumentNullException.ThrowIfNull(shared);
        List<LevelBatch> batches = [];
        // Index is the part's position in Order, counted before any non-finite rest is dropped.
        // Indices may therefore skip, but they still line up with Rests and Moves.
        foreach ((AnimatedLevelPartContent part, int index, Matrix placement) in Placed(parts))
        {
            ModelContent? model = part.Model;
            if (model is not null)
            {
                foreach (ModelMeshContent mesh in model.Meshes)
                {
                    // A mesh with no settings entry throws instead of being drawn or skipped. When
                    // names repeat, the first entry wins.
                    bool visible = part.MeshSettings.FirstOrDefault(s => s.MeshName == mesh.Name)?.Visible
                        ?? throw new InvalidDataException($"animated part {part.Name}: no mesh settings for mesh {mesh.Name}");
                    if (!visible)
                    {
                        continue; // not visible: skipped
                    }
                    // Every batch is retagged with this part's index, whatever MeshBatches set.
                    batches.AddRange(ModelMeshes.MeshBatches(model, mesh, placement, shared)
                        .Select(b => b with
                        {
                            Part = index
                        }));
                }
            }
            // Liquids are added even when the part has no model. Their key is rebuilt from the
            // part index and the batch's own liquid value.
            batches.AddRange(LevelLiquids.Batches(part.Liquids, placement)
                .Select(b => b with
                {
                    Part = index, Liquid = LevelLiquids.Key(index, b.Liquid)
                }));
        }

        return batches;
    }

    /// <summary>Every particle effect of every part at each part's rest placement, in
    /// part-tree order.</summary>
    public static IReadOnlyList<Engine.Particles.PlacedEffect> Effects(IReadOnlyList<AnimatedLevelPartContent> parts)
    {
        List<Engine.Particles.PlacedEffect> effects = [];
        effects.AddRange(Placed(parts).SelectMany(p => p.Part.Effects.Select(e => Engine.Particles.PlacedEffect.At(e, p.Placement))));
        return effects.AsReadOnly();
    }

    /// <summary>Parent part before child: the roots walk in list order, the tree below
    /// each root depth first.</summary>
    public static IReadOnlyList<AnimatedLevelPartContent> Order(IReadOnlyList<AnimatedLevelPartContent> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        List<AnimatedLevelPartContent> order = [];
        // Pre-order depth-first walk. It must visit parts exactly as AddRests does, because Placed
        // pairs the two lists by position.
        foreach (AnimatedLevelPartContent root in parts)
        {
            Walk(root, order);
        }

        return order;
    }

    /// <summary>The rest matrices in <see cref="Order"/>'s order: each part's first
    /// animation clip's pose (identity without one) times its parent's rest, so
    /// rest_k = pose_k ∘ rest_(k-1), rest_root = pose_root.</summary>
    public static Matrix[] Rests(IReadOnlyList<AnimatedLevelPartContent> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        List<Matrix> rests = [];
        foreach (AnimatedLevelPartContent root in parts)
        {
            AddRests(root, Matrix.Identity, rests);
        }

        return rests.ToArray();
    }

    /// <summary>Each part's move: its unrest matrix times its current part matrix.
    /// Without part matrices (or past either list's end) the move is identity, and a
    /// NON-FINITE move reads as identity too, so it never poisons the geometry.</summary>
    public static void Moves(IReadOnlyList<Matrix> unrests, IReadOnlyList<Matrix>? parts, Matrix[] moves)
    {
        ArgumentNullException.ThrowIfNull(unrests);
        ArgumentNullException.ThrowIfNull(moves);
        for (int i = 0; i < moves.Length; i++)
        {
            // Row-vector convention, so the unrest matrix applies before the current part matrix.
            Matrix move = parts is not null && i < parts.Count && i < unrests.Count ? unrests[i] * parts[i] : Matrix.Identity;
            // Finiteness is checked after the product, so a NaN or infinity from either factor
            // falls back to identity.
            moves[i] = IsFinite(move) ? move : Matrix.Identity;
        }
    }

    /// <summary>A bone pose as a matrix: out = in × Scale × Orientation ×
    /// Translation.</summary>
    public static Matrix PoseMatrix(TelreLin.Content.XnAnimation.BonePose pose)
        => Matrix.CreateScale(pose.Scale) * Matrix.CreateFromQuaternion(pose.Orientation) * Matrix.CreateTranslation(pose.Translation);

    /// <summary>Every part in the order above with its index and rest matrix, a
    /// non-finite rest dropped.</summary>
    private static IEnumerable<(AnimatedLevelPartContent Part, int Index, Matrix Placement)> Placed(IReadOnlyList<AnimatedLevelPartContent> parts)
    {
        // Rests and Order walk the tree the same way, so entry i of each names the same part.
        Matrix[] rests = Rests(parts);
        return Order(parts)
            .Select((part, index) => (Part: part, Index: index, Placement: rests[index]))
            .Where(p => IsFinite(p.Placement));
    }

    private static void Walk(AnimatedLevelPartContent part, List<AnimatedLevelPartContent> order)
    {
        order.Add(part);
        foreach (AnimatedLevelPartContent child in part.Children)
        {
            Walk(child, order);
        }
    }

    private static void AddRests(AnimatedLevelPartContent part, Matrix parent, List<Matrix> rests)
    {
        // no animation clip: identity pose
        Matrix rest = (part.Animation.Count > 0 ? PoseMatrix(part.Animation[0].Pose) : Matrix.Identity) * parent;
        rests.Add(rest);
        foreach (AnimatedLevelPartContent child in part.Children)
        {
            AddRests(child, rest, rests);
        }
    }

    internal static bool IsFinite(Matrix m)
        => float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14)
        && float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24)
        && float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34)
        && float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
}
