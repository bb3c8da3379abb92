using System.Numerics;
using TelreLin.Engine.Particles;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Game.Play;

/// <summary>The single director of live effect instances. Cues from character animations, items and props start them, and
/// followed instances move with their owner every frame until it is gone. The scene's effects are matched every frame
/// against the scene playing: what newly applies is started, and what ended is stopped.</summary>
public sealed class EffectDirector : IDisposable
{
    private readonly GameWorld world;
    private readonly PlayedLevel level;
    private readonly EffectChannel channel;
    private readonly Func<string, (Vector3 Extents, float CentreY)?> gibShape;
    /// <summary>
    /// The fixed seed gives the same launch sequence every run for the same order of cues.
    /// </summary>
    private readonly Random random = new(1);
    private readonly List<(Entity Source, AnimationCue Cue)> cues = [];

    private long nextId;

    // The effects that animations, spells and props own, keyed by the thing that started them and followed while it lives.
    private readonly Dictionary<object, (long Id, Func<Matrix4x4?> Where)> following = new();
    private readonly Dictionary<long, object> followingIds = new();

    // The scene's effects, each keyed by the `SceneEffect` it was started for. `Starts` is how many activations of that
    // effect had begun when this one started, so that a new activation restarts the instance. The key is the object identity.
    private ScriptScene? shown;
    private readonly Dictionary<SceneEffect, (long Id, int Starts)> scene = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<long, (ScriptScene Scene, int Key)> sceneIds = new();

    public EffectDirector(GameWorld world, PlayedLevel level, EffectChannel channel, Func<string, (Vector3 Extents, float CentreY)?> gibShape)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        this.level = level ?? throw new ArgumentNullException(nameof(level));
        this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
        this.gibShape = gibShape ?? throw new ArgumentNullException(nameof(gibShape));
        world.Entities.Cue += OnCue;
    }

    /// <summary>How many instances are live and for the director to end.</summary>
    public int Running => following.Count + scene.Count;

    /// <summary>
    /// Cues are only queued here and played in Update, in the order they arrived, after the
    /// finished instances are cleared out.
    /// </summary>
    private void OnCue(Entity source, AnimationCue cue) => cues.Add((source, cue));

    /// <summary>Orders the effects to start and end for what the simulation produced this frame.</summary>
    public void Update()
    {
        // The instances the runner reports as finished, before anything new is asked.
        while (channel.Ended.TryDequeue(out long ended))
        {
            // A finished instance is removed from both maps, so a later Stop for its owner finds
            // nothing and sends no command.
            if (followingIds.Remove(ended, out object? owner))
            {
                following.Remove(owner);
            }

            // The end is reported only to the scene that is still current. Instances of a scene
            // that was left are dropped silently.
            if (sceneIds.Remove(ended, out (ScriptScene Scene, int Key) sceneEffect) && ReferenceEquals(sceneEffect.Scene, level.Current?.Scripts))
            {
                sceneEffect.Scene.Effects.Ended(sceneEffect.Key);
            }
        }

        foreach ((Entity source, AnimationCue cue) in cues)
        {
            Play(source, cue);
        }

        cues.Clear();

        // The copy is needed because Stop removes entries while the loop runs.
        foreach (KeyValuePair<object, (long Id, Func<Matrix4x4?> Where)> followed in following.ToList())
        {
            (object owner, (long id, Func<Matrix4x4?> where)) = followed;
            if (where() is Matrix4x4 at)
            {
                Send(EffectCommandKind.Move, id, null, at);
            }
            else
            {
                // The owner gave no place, so it is gone and its instance is put out.
                Stop(owner);
            }
        }

        MatchScene(level.Current?.Scripts);
    }

    /// <summary>The cues the simulation produced this frame, turned into instances -- or put out, for the ones that say so.</summary>
    private void Play(Entity source, AnimationCue cue)
    {
        switch (cue)
        {
            case WorldEffectCue world:
                Start(null, world.Effect, () => Facing(world.Position, world.Direction));
                break;

            // This case must stay above the plain item case, which would otherwise take following
            // cues too.
            case ItemEffectCue item when item.Follow:
                Start(new ItemKey(item.Source, item.Effect), item.Effect, Follower(item.Source, item.Position, item.Direction));

                break;

            case ItemEffectCue item:
                Start(null, item.Effect, () => Facing(item.Position, item.Direction));
                break;

            case ItemEffectEndCue end:
                foreach (ItemKey owner in following.Keys.OfType<ItemKey>().Where(k => ReferenceEquals(k.Source, end.Source)).ToList())
                {
                    Stop(owner);
                }

                break;

            // Likewise this must come before the attached case that follows.
            case EffectCue effect when !effect.Attached:
                if (source is Character character)
                {
                    Start(null, effect.Effect, Bone(character, effect.Bone));
                }

                break;

            case EffectCue effect:
                if (source is not Character bearer)
                {
                    break;
                }

                Start(new BoneKey(bearer, effect.Source), effect.Effect, Bone(bearer, effect.Bone));
                break;

            case EffectEndCue end:
                if (source is not Character character2)
                {
                    break;
                }

                Stop(new BoneKey(character2, end.Source));
                break;

            case PropEffectCue prop:
                // The effect's local transform is applied before the prop's world transform.
                Start(new PropKey(prop.Prop, prop.Effect), prop.Effect.Effect, () => prop.Prop.IsDead || prop.Prop.Manager is null ? null : prop.Effect.Transform * prop.Prop.Transform);
                break;

            case PropEffectsEndCue end:
                foreach (PropKey owner in following.Keys.OfType<PropKey>().Where(k => ReferenceEquals(k.Prop, end.Prop)).ToList())
                {
                    Stop(owner);
                }

                break;

            case GibsCue gibs:
                Shatter(gibs);
                break;

            case CameraShakeCue shake:
                // The camera is replaced by a shaken copy rather than changed in place.
                level.Level.Stage.Camera = level.Level.Stage.Camera.Shake(shake.Magnitude, shake.Duration);
                break;
        }
    }

    /// <summary>Where an item effect's source is now: a missile faces along its velocity, anything else along the cue's direction.</summary>
    private static Func<Matrix4x4?> Follower(object source, Vector3 position, Vector3 direction) => source switch
    {
        SprayEffect spray => () => (spray.Place is var (at, along) ? Facing(at, along) : null),
        Missile missile => () => missile.IsDead || missile.Manager is null ? null : Facing(missile.Position, missile.Velocity),
        Item item => () => Facing(item.Tip, direction),
        Entity entity => () => entity.IsRemovable || entity.Manager is null ? null : Facing(entity.Position, direction),
        _ => () => Facing(position, direction)
    };

    /// <summary>Runs an effect under `key`, following `where` until it gives no place or `Unfollow` ends it.</summary>
    public void Follow(object key, string effect, Func<Matrix4x4?> where)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(where);
        Start(key, effect, where);
    }

    /// <summary>Runs an effect at a fixed place. Nothing holds it, so it is left to end itself.</summary>
    public void Once(string effect, Matrix4x4 at) => Start(null, effect, () => at);

    public void Unfollow(object key) => Stop(key ?? throw new ArgumentNullException(nameof(key)));

    /// <summary>Puts particles directly, for what a spell's own logic decides.</summary>
    public void Spawn(ParticleSpawn particle) => channel.Commands.Enqueue(new EffectCommand(EffectCommandKind.Particle, 0, null, default, particle));

    /// <summary>Puts every followed instance out.</summary>
    public void Clear()
    {
        foreach (object owner in following.Keys.ToList())
        {
            Stop(owner);
        }
    }

    private static Func<Matrix4x4?> Bone(Character character, string bone)
    {
        int index = character.Skeleton?.IndexOf(bone) ?? -1;
        // The bone is looked up once. With no skeleton or no such bone the effect follows the root
        // matrix.
        return () => character.Manager is null ? null : index >= 0 ? character.BoneWorld(index) : character.RootMatrix();
    }

    /// <summary>Starts an effect, ending whatever `key` was following first.</summary>
    private void Start(object? key, string? effect, Func<Matrix4x4?> where)
    {
        // An empty name or a place that is already gone returns before Stop, so an instance
        // already running under the key keeps running.
        if (string.IsNullOrEmpty(effect) || where() is not Matrix4x4 at)
        {
            return;
        }

        if (key is not null)
        {
            Stop(key);
        }

        // Ids start at 1 and only grow, so a restarted key never reuses an old id. Id 0 is left
        // for Spawn, which tracks nothing.
        long id = ++nextId;
        Send(EffectCommandKind.Start, id, effect, at);
        if (key is not null)
        {
            following[key] = (id, where);
            followingIds[id] = key;
        }
    }

    private void Stop(object key)
    {
        if (following.Remove(key, out (long Id, Func<Matrix4x4?> Where) followed))
        {
            followingIds.Remove(followed.Id);
            Send(EffectCommandKind.Stop, followed.Id);
        }
    }

    /// <summary>Reconciles the running goodies with the given scene: keep what still applies, stop what no longer does, and
    /// start what newly does. Switching scenes puts everything out, and so does leaving one.</summary>
    private void MatchScene(ScriptScene? current)
    {
        // Every instance of the previous scene is stopped, and its ids are forgotten so their late
        // ends are ignored.
        if (!ReferenceEquals(current, shown))
        {
            foreach ((_, (long id, int _)) in scene)
            {
                Send(EffectCommandKind.Stop, id);
            }

            scene.Clear();
            sceneIds.Clear();
            shown = current;
        }

        if (current is null)
        {
            return;
        }

        // The set uses reference equality, like `scene`, so two equal-valued effects are never
        // confused.
        var live = current.Effects.All.ToHashSet(ReferenceEqualityComparer.Instance);

        // An effect that left the scene or stopped applying: its emitter is still running.
        foreach ((SceneEffect effect, (long id, int _)) in scene.Where(p => !live.Contains(p.Key) || !p.Key.IsActive).ToList())
        {
            Send(EffectCommandKind.Stop, id);
            scene.Remove(effect);
            sceneIds.Remove(id);
        }

        foreach (SceneEffect effect in current.Effects.All.Where(e => e.IsActive))
        {
            // The effect's reach is its scale, so the emitter is unit-shaped and stretched by it.
            Matrix4x4 at = Matrix4x4.CreateScale(effect.Reach) * effect.World;
            // The same activation count means the same run, so the instance is only moved. A
            // higher count means the effect was activated again.
            if (scene.TryGetValue(effect, out (long id, int starts) slot) && slot.starts == effect.Starts)
            {
                Send(EffectCommandKind.Move, slot.id, null, at);

                continue;
            }

            // A new activation of an effect that was running: the old instance is stopped and a new one started.
            if (scene.Remove(effect, out (long id, int _) restart))
            {
                Send(EffectCommandKind.Stop, restart.id);
                sceneIds.Remove(restart.id);
            }

            long id2 = ++nextId;
            scene[effect] = (id2, effect.Starts);
            // The scene is stored with the key, so an end is reported only to the scene that
            // started the instance.
            sceneIds[id2] = (current, effect.Key);
            Send(EffectCommandKind.Start, id2, effect.Effect, at);
        }
    }

    private void Shatter(GibsCue gibs)
    {
        // Each piece's launch hands its spin back through `out`.
        Vector3 spin = default;
        foreach (PropGib piece in gibs.Gibs)
        {
            // Each piece is checked on its own: at 512 entities, while physics is stepping, or for
            // a model with no shape, that piece is skipped and the rest are still tried.
            if (world.Entities.Entities.Count >= EntityManager.Capacity || world.Physics.IsStepping || gibShape(piece.Model) is not (var extents, var centreY))
            {
                continue;
            }

            Vector3 velocity = Gib.Launch(random, gibs.Radius, piece.Mass, out spin);
            // 10 plus a value in [0, 1) times 10 gives a value from 10 up to but not including 20.
            var gib = new Gib(world.Physics, piece.Model, piece.Mass, piece.Scale, extents, centreY, gibs.Position, velocity, spin, 10 + (random.NextSingle() * 10), gibs.TrailEffect, gibs.Frozen);
            world.Entities.Add(gib);
            if (gib.Trail is { Length: > 0 })
            {
                // The gib itself is the key, so its trail ends once it dies or leaves the manager.
                Start(gib, gib.Trail, () => gib.IsDead || gib.Manager is null ? null : Matrix4x4.CreateTranslation(gib.Position));
            }
        }
    }

    private void Send(EffectCommandKind kind, long id, string? effect = null, Matrix4x4 at = default) => channel.Commands.Enqueue(new EffectCommand(kind, id, effect, at, default));

    /// <summary>A matrix at `position` whose forward axis is `direction`; with no direction it faces -Z.</summary>
    internal static Matrix4x4 Facing(Vector3 position, Vector3 direction)
    {
        // A squared length of 1e-12 is a length of 1e-6. Anything shorter counts as no direction.
        Vector3 forward = direction.LengthSquared() > 1e-12f ? Vector3.Normalize(direction) : -Vector3.UnitZ;
        // CreateWorld needs an up vector that is not parallel to forward. Past a dot of 0.999,
        // about 2.6 degrees from vertical, Z is used instead.
        var up = MathF.Abs(Vector3.Dot(forward, Vector3.UnitY)) > 0.999f ? Vector3.UnitZ : Vector3.UnitY;
        return Matrix4x4.CreateWorld(position, forward, up);
    }

    /// <summary>
    /// This only unsubscribes. Running instances are not stopped.
    /// </summary>
    public void Dispose() => world.Entities.Cue -= OnCue;

    // Value-keyed owners, so that a later cue for the same thing finds the instance that was started for it.
    private sealed record BoneKey(Character Character, AnimationAction Source);
    private sealed record PropKey(PhysicsProp Prop, PropEffect Effect);
    private sealed record ItemKey(object Source, string Effect);
}
