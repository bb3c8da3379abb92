using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Physics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// One visual effect in a scene: authored with the level or one of its parts, or spawned by a
/// script.
/// </summary>
public sealed class SceneEffect
{
    internal SceneEffect(int key, string effect, Matrix4x4 local, float range, ScenePart? part)
    {
        Key = key;
        Effect = effect;
        Local = local;
        Range = range;
        Part = part;
        IsActive = true;
        World = part is null ? local : local * part.World;
    }

    /// <summary>The hash of the authored id, or the key a script spawned it under.</summary>
    public int Key { get; }
    public string Effect { get; }

    /// <summary>The effect's transform as authored, relative to the part that holds it.</summary>
    public Matrix4x4 Local { get; }

    /// <summary>The length of the segment cast along the effect's forward axis; 0 for none.</summary>
    public float Range { get; }

    /// <summary>The part the effect was authored in and moves with; null for the level's own.</summary>
    public ScenePart? Part { get; }

    public bool IsActive { get; internal set; }

    /// <summary>Where the effect is this frame (scaled down when something blocks its
    /// <see cref="Range"/>).</summary>
    public Matrix4x4 World { get; internal set; }

    /// <summary>How far along <see cref="Range"/> the effect reaches this frame (1 when the
    /// path is clear).</summary>
    public float Reach { get; internal set; } = 1f;

    /// <summary>How many times it has been started, counting its creation as the first.</summary>
    public int Starts { get; internal set; } = 1;
}

public sealed class SceneEffects
{
    private int lastGenerated;
    /// <summary>
    /// Keyed and sorted by key, so All and Update walk the effects in key order.
    /// </summary>
    private readonly SortedList<int, SceneEffect> effects = new();

    internal SceneEffects(ScriptPlaces places)
    {
        // Level effects go in before those of the parts. With replace off, the first effect under
        // a hash keeps the key and later ones with the same id are dropped.
        foreach (VisualEffectPlacement placed in places.Model?.Effects ?? [])
            Add(LegacyStringHash.Lower(placed.Id), placed.Effect, Placed(placed), placed.Range, null,
                replace: false);
        foreach (ScenePart part in places.Parts)
            AddPart(part);
    }

    public IEnumerable<SceneEffect> All => effects.Values;

    /// <summary>The effect authored under <paramref name="key"/>.</summary>
    public SceneEffect? Find(int key) => effects.GetValueOrDefault(key);

    /// <summary>
    /// Register an effect spawned by a script. A stopped effect already under
    /// <paramref name="key"/> is replaced; an active one is kept.
    /// </summary>
    public void Spawn(int key, string effect, Matrix4x4 at, float range = 0f)
        => Add(key, effect, at, range, null, replace: true);

    /// <summary>Restart the stopped effect under <paramref name="key"/>, if there is one; an
    /// active one is left as it is.</summary>
    public void Start(int key)
    {
        if (effects.TryGetValue(key, out SceneEffect? effect) && !effect.IsActive)
        {
            effect.IsActive = true;
            effect.Starts++;
        }
    }

    public bool Stop(int key)
    {
        if (!effects.TryGetValue(key, out SceneEffect? effect))
            return false;
        effect.IsActive = false;
        return true;
    }

    /// <summary>An effect has run its course; it stays registered but stops.</summary>
    public void Ended(int key)
    {
        // Stopping an unknown key does nothing.
        Stop(key);
    }

    /// <summary>
    /// The next key after the last one handed out that no effect holds yet.
    /// </summary>
    public int Generated()
    {
        int key = lastGenerated + 1;
        // Skips keys already held: with lastGenerated 4 and keys 5 and 6 taken, 7 is returned.
        // Past int.MaxValue the key wraps negative and the search stops at 0.
        for (; effects.ContainsKey(key) && key != 0; key++)
            ;
        return lastGenerated = key;
    }

    /// <summary>
    /// Moves each active effect with its part and shortens it to whatever its
    /// <see cref="SceneEffect.Range"/> segment hits first; no cast is made once the physics
    /// world is disposed.
    /// </summary>
    public void Update(PhysicsWorld physics)
    {
        ArgumentNullException.ThrowIfNull(physics);
        foreach (SceneEffect effect in effects.Values)
        {
            if (!effect.IsActive)
                continue;
            // Rebuilt from Local each frame, so effects follow moving parts and the last frame's
            // scaling is not compounded.
            Matrix4x4 world = effect.Part is { } part ? effect.Local * part.World : effect.Local;
            float reach = 1;
            // With no range, or once physics is disposed, reach stays 1 and the effect is left
            // unscaled.
            if (effect.Range > 0 && !physics.IsDisposed)
            {
                Vector3 from = world.Translation;
                Vector3 along = ScriptPlaces.Forward(world);
                SegmentHit? hit = physics.CastSegment(from, from + along * effect.Range);
                // The fraction of the segment before the hit: a range of 10 blocked at 4 gives
                // reach 0.4, and the effect is scaled by 0.4.
                reach = hit?.Fraction ?? 1;
                // Scale is applied before the orientation so the stretch runs the same way
                // the effect does.
                world = Matrix4x4.CreateScale(reach) * WithoutTranslation(world)
                    * Matrix4x4.CreateTranslation(from);
            }
            effect.World = world;
            effect.Reach = reach;
        }
    }

    private void AddPart(ScenePart part)
    {
        foreach (VisualEffectPlacement placed in part.Content.Effects)
            Add(LegacyStringHash.Lower(placed.Id), placed.Effect, Placed(placed), placed.Range, part,
                replace: false);
        foreach (ScenePart child in part.Children)
            AddPart(child);
    }

    private void Add(int key, string effect, Matrix4x4 at, float range, ScenePart? part, bool replace)
    {
        if (effects.TryGetValue(key, out SceneEffect? existing))
        {
            if (!replace || existing.IsActive)
                return; // the effect already under the key keeps it
        }
        // A replacement is a new object, so it starts active with Starts and Reach back at 1.
        effects[key] = new SceneEffect(key, effect.ToLowerInvariant(), at, range, part);
    }

    /// <summary>
    /// The authored transform: at the placed position, facing the placed forward direction with
    /// Y up, or only translated when forward is zero or points straight up or down.
    /// </summary>
    private static Matrix4x4 Placed(VisualEffectPlacement placed)
    {
        Vector3 at = new(placed.Position.X, placed.Position.Y, placed.Position.Z);
        Vector3 forward = new(placed.Forward.X, placed.Forward.Y, placed.Forward.Z);
        // The length check keeps Normalize off a zero vector. The dot limit avoids a forward
        // parallel to Y, where CreateWorld has no defined right axis.
        return forward.LengthSquared() > 1e-12f
            && MathF.Abs(Vector3.Dot(Vector3.Normalize(forward), Vector3.UnitY)) < 0.9999f
                ? Matrix4x4.CreateWorld(at, Vector3.Normalize(forward), Vector3.UnitY)
                : Matrix4x4.CreateTranslation(at);
    }

    private static Matrix4x4 WithoutTranslation(Matrix4x4 m)
    {
        Matrix4x4 linear = m;
        // Cleared so the translation multiplied on afterwards is not added to the one already
        // there.
        linear.M41 = 0;
        linear.M42 = 0;
        linear.M43 = 0;
        return linear;
    }
}
