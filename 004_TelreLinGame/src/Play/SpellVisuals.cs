using System.Numerics;
using Microsoft.Xna.Framework.Graphics;
using Numerics = System.Numerics;
using TelreLin.Engine.Characters;
using TelreLin.Engine.Particles;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;
using Barrier = TelreLin.Gameplay.Spells.Effects.Barrier;
using Xna = Microsoft.Xna.Framework;

namespace TelreLin.Game.Play;

/// <summary>
/// The spell play’s special effects: it hears the world's cues and watches its spell entities,
/// turning them into effects through the <see cref="EffectDirector"/>, into pictures and lights
/// for <see cref="SpellPictures"/>, and into animated models for the model pass.
/// </summary>
public sealed class SpellVisuals : IDisposable
{
    public const float BoltLightRadius = 5;
    public const float BoltLightIntensity = 1.5f;
    public const float DiscTurn = 4;
    public const float DiscPace = 5;
    float discTurn;

    // A beam's lamp: range and brightness. Missiles light their own surroundings.
    public const float BeamLightRadius = 5;
    public const float BeamLightIntensity = 0.6f;
    public const float MissileLightRadius = 6;

    readonly GameWorld world;
    readonly EffectDirector effects;
    readonly Func<object, ModelLook?> looks;

    public const float BarrierClipSpeed = 2;
    public const float MineClipSpeed = 3;
    public const float MineScale = 2.1f;
    public const float MineGlow = 2;
    public const float RuneTurn = -0.25f;
    public const string EffectModels = "Models/Effects/";
    public const string TongueModel = "Models/Missiles/Tongue";

    readonly Func<string, AnimatedModel?> models;
    float runeTurn;

    public const string Armour = "Models/Effects/combined_armor";
    public const float FlashTime = 0.333f;
    public const float FlashGain = 60;
    public const float BubbleBrightness = 4;
    public const float FadeIn = 25;
    public const float FadeOut = 10;
    public const float RippleFade = 50;
    public const float RippleMost = 10;

    public SpellVisuals(GameWorld world, EffectDirector effects,
        Func<string, AnimatedModel?>? models = null, Func<object, ModelLook?>? looks = null)
    {
        this.looks = looks ?? (_ => null);
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        this.effects = effects ?? throw new ArgumentNullException(nameof(effects));
        this.models = models ?? (_ => null);
        // The handler stays attached to the world's cue event until Dispose detaches it.
        world.Entities.Cue += Hear;
    }

    // Only the cues this play turns into effects are kept, until the next update takes them.
    public void Hear(Entity source, AnimationCue cue)
    {
        if (cue is LightningCue or BlastCue or TracerCue or MuzzleCue or GunfireCue
            or ShieldHitCue or SelfShieldHitCue)
            cues.Add((source, cue));
    }

    public void Update(float dt)
    {
        // Bolts, discs and lights added by this frame's cues are not aged until the next update.
        Age(dt);
        AgeShields(dt);
        // Shields are aged before cues are taken, so a shield that appears this frame already has
        // a look for its hit cue. Self shields are aged after, so a hit on a self shield that
        // appears this frame finds no look to flash.
        TakeCues();
        WatchStanding();
        AgeModels(dt);
        AgeSelfShields(dt);

        // Each beam gets its source and hit effects once, while it lives; a chained beam has no
        // source of its own.
        var beams = world.Entities.Entities.OfType<Beam>().Where(b => !b.IsDead).ToList();
        // Dropping dead beams keeps the set from growing. seen.Add is then true only the first
        // time a beam is met, so the loop below starts each beam's effects once.
        seen.IntersectWith(beams);
        foreach (var beam in beams.Where(seen.Add))
        {
            var (source, hit) = beam.IsArcane ? ("arcane_source", "arcane_hit") : ("life_source", "life_hit");

            // A beam with parents is chained and shows only its hit effect.
            if (beam.Parents.Count == 0)
                effects.Follow(new BeamEnd(beam, false), source,
                    () => Live(beam) ? EffectDirector.Facing(beam.Position, beam.Direction) : null);

            effects.Follow(new BeamEnd(beam, true), hit,
                () => Live(beam) ? EffectDirector.Facing(End(beam), beam.Direction) : null);
        }
    }

    public void Clear()
    {
        seen.Clear();
        shields.Clear();
        barriers.Clear();
        mines.Clear();
        barrierModels.Clear();
        mineModels.Clear();
        selfShields.Clear();
        ClearBursts();
    }

    public void Write(SpellPictures into)
    {
        ArgumentNullException.ThrowIfNull(into);

        // Pictures are rebuilt from scratch on every write.
        into.Clear();
        foreach (var beam in world.Entities.Entities.OfType<Beam>().Where(b => !b.IsDead))
        {
            var (picture, light) = Picture(beam);
            into.Beams.Add(picture);
            into.Lights.Add(light);
        }

        WriteBursts(into);
        WriteShields(into);
        WriteBubbles(into);

        foreach (var missile in world.Entities.Entities.OfType<Missile>())
        {
            if (missile.IsDead)
                continue;

            if (MissileLight(missile.Glow) is { } colour)
                into.Points.Add(new PointLighting(ToXna(missile.Position), MissileLightRadius,
                    ToXna(colour * 1.333f), ToXna(colour * 0.666f), colour.Length(), 0));
        }
    }

    /// <summary>
    /// The mean colour of the glowing elements a missile carries; null for one that carries none.
    /// </summary>
    public static Vector3? MissileLight(Elements elements)
    {
        var lit = new (Elements Element, Vector3 Colour)[]
            {
                (Elements.Fire, SpellColours.Fire), (Elements.Arcane, SpellColours.Arcane),
                (Elements.Life, SpellColours.Life), (Elements.Lightning, SpellColours.Lightning),
                (Elements.Cold, SpellColours.Cold),
            }
            .Where(p => (elements & p.Element) != 0).ToList();

        // The colours are averaged, not added: fire and cold together give (Fire + Cold) / 2.
        return lit.Count != 0 ? lit.Aggregate(Vector3.Zero, (sum, p) => sum + p.Colour) / lit.Count : null;
    }

    /// <summary>
    /// A beam's picture and the capsule light along it.
    /// </summary>
    public static (BeamPicture, CapsuleLighting) Picture(Beam beam)
    {
        ArgumentNullException.ThrowIfNull(beam);

        var colour = ToXna(beam.Colour);
        var chained = beam.Parents.Count > 0;
        var picture = new BeamPicture(ToXna(beam.Position), ToXna(beam.Direction), beam.Length,
            beam.Age * 30, beam.Rings, chained, colour, Rows(beam.ExtraElements));
        var light = new CapsuleLighting(picture.Origin, ToXna(End(beam)), BeamLightRadius,
            colour * BeamLightIntensity, chained ? colour * 0.5f * BeamLightIntensity : Xna.Vector3.Zero);
        return (picture, light);
    }

    /// <summary>
    /// The beam rows shown for the extra elements of a beam.
    /// </summary>
    public static BeamRows Rows(Elements elements)
    {
        BeamRows rows = default;
        foreach (var (element, row) in RowsOf)
            rows |= (elements & element) != 0 ? row : default;
        return rows;
    }

    static bool Live(Beam beam) => !beam.IsDead && beam.Manager is not null;

    static Vector3 End(Beam beam) => beam.Position + beam.Direction * beam.Length;

    static Xna.Vector3 ToXna(Vector3 v) => new(v.X, v.Y, v.Z);

    public void Dispose() => world.Entities.Cue -= Hear;

    void TakeCues()
    {
        foreach (var heard in cues)
        {
            var (source, cue) = heard;
            switch (cue)
            {
                case LightningCue lightning:
                    Strike(lightning);
                    break;
                // This arm must stay above the plain BlastCue arm, which would otherwise take
                // arcane blasts too.
                case BlastCue { Arcane: true } blast:
                    Spread(blast);
                    break;
                case BlastCue blast:
                    Throw(blast);
                    break;
                case ShieldHitCue hit:
                    Strike(hit);
                    break;
                case SelfShieldHitCue hit:
                    Strike(hit);
                    break;
                case TracerCue tracer:
                    tracers.Add((tracer, tracer.Delay));
                    break;
                case MuzzleCue { Source: { Template.Gun.Muzzle: { Length: > 0 } muzzle } item }:
                    effects.Once(muzzle, (item.Template.Attach0 ?? Matrix4x4.Identity) * item.Transform);
                    break;
                case GunfireCue { Firing: true, Source: { Template.Gun.Shells: { Length: > 0 } } shells }:
                    effects.Follow(new Shells(shells),
                        shells.Template.Gun!.Shells!,
                        () => source is not null && (source.IsDead || source.Manager is null)
                            ? null : (shells.Template.Attach1 ?? Matrix4x4.Identity) * shells.Transform);
                    break;
                case GunfireCue { Firing: false } spent:
                    // A new Shells key equals the one followed with, because records compare by
                    // their members.
                    effects.Unfollow(new Shells(spent.Source));
                    break;
            }
        }
        // Cleared after every cue is handled, so each cue is turned into effects once.
        cues.Clear();
    }

    /// <summary>
    /// A lightning spell struck something: an effect at the source and one where it ended, both
    /// facing along the bolt, and the bolt itself while it has life left.
    /// </summary>
    void Strike(LightningCue cue)
    {
        // The bolt keeps the effects oriented; if it went nowhere, there is no way to say.
        var along = cue.To - cue.From;
        // A bolt shorter than about 1e-6 has no direction, so its effects face -Z.
        var direction = along.LengthSquared() > 1e-12f ? Vector3.Normalize(along) : -Vector3.UnitZ;

        effects.Once("lightning_source", EffectDirector.Facing(cue.From, direction));
        effects.Once("lightning_hit", EffectDirector.Facing(cue.To, direction));

        if (cue.Life > 0)
            bolts.Add(new Bolt(cue, random.Next(16)));
    }

    /// <summary>
    /// An arcane burst: a spreading disc, an explosion for each of its elements but earth, shield
    /// and ice, and a passing light in the spell's colour.
    /// </summary>
    void Spread(BlastCue blast)
    {
        discs.Add(new Disc(blast.Position, blast.Radius, blast.Element));

        foreach (var element in Bits(blast.Element))
        {
            // Earth, shield and ice have no arcane explosion effect here.
            if (element is not (Elements.Earth or Elements.Shield or Elements.Ice))
                effects.Once($"beam_{Name(element)}_explosion",
                    EffectDirector.Facing(blast.Position, -Vector3.UnitZ));
        }

        // Intensity 2, reach twice the blast radius, speed 2, wait 0.25 s.
        lights.Add(new PassingLight(blast.Position, SpellColours.Of(Spell.Of(blast.Element)),
            2f, blast.Radius * 2, 2, 0.25f));
    }

    /// <summary>
    /// An area spell thrown without arcane: eight marks of its first element around where it
    /// landed, and a light where it landed on the ground, unless that element is earth.
    /// </summary>
    void Throw(BlastCue blast)
    {
        // The lowest-bit element is used. With no single element, FirstOrDefault gives 0 and
        // nothing is drawn.
        var element = Bits(blast.Element).FirstOrDefault();
        if (element == 0)
            return;

        var marks = blast.Ground || element is Elements.Earth
            ? "area_ground_" + Name(element) : "area_" + Name(element) + "1_b";
        for (var i = 0; i < 8; i++)
            effects.Once(marks, BlastWay(blast, i));

        if (blast.Ground && element is not Elements.Earth)
            lights.Add(new PassingLight(blast.Position,
                SpellColours.Of(Spell.Of(element)), 6f, blast.Radius * 2, 4, 1f));
    }

    /// <summary>
    /// The pose of the <paramref name="i"/>-th of eight marks around a blast: turned an eighth of
    /// a turn each and stretched flat by its reach and the blast's radius.
    /// </summary>
    public static Matrix4x4 BlastWay(BlastCue blast, int i)
    {
        ArgumentNullException.ThrowIfNull(blast);

        // With fewer than eight reach values, the missing ones count as 1. Reach 1 and radius 5
        // give an extent of 0.5.
        var extent = (i < blast.Reach.Count ? blast.Reach[i] : 1f) * blast.Radius * 0.1f;
        // Each mark turns π/4 further, eight covering the full circle. The scale is applied in the
        // mark's own X and Z before turning.
        var pose = Matrix4x4.CreateScale(extent, 1, extent) * Matrix4x4.CreateRotationY(i * (2 * MathF.PI) / 8);
        pose.Translation = blast.Position;
        return pose;
    }

    /// <summary>
    /// The passing of time for bolts, discs, passing lights and waiting tracers.
    /// </summary>
    void Age(float dt)
    {
        for (var i = bolts.Count - 1; i >= 0; i--)
            if ((bolts[i].Life -= dt) <= 0)
                bolts.RemoveAt(i);

        discTurn = (discTurn + DiscTurn * dt) % (2 * MathF.PI);

        for (var i = discs.Count - 1; i >= 0; i--)
            if ((discs[i].Life -= DiscPace * dt) <= -1f)
                discs.RemoveAt(i);

        foreach (var light in lights)
            light.Update(dt);
        lights.RemoveAll(light => light.IsOut);

        for (var i = tracers.Count - 1; i >= 0; i--)
        {
            var (tracer, wait) = tracers[i];
            if ((wait -= dt) > 0)
            {
                tracers[i] = (tracer, wait);
                continue;
            }
            tracers.RemoveAt(i);

            if (Tracer(tracer) is { } dash)
                effects.Spawn(dash);
        }
    }

    /// <summary>
    /// The dash a tracer becomes leaving the gun: from where it was fired to two units short
    /// of where it lands, along its own path at its own speed. Null for one that has nowhere
    /// to go.
    /// </summary>
    public static ParticleSpawn? Tracer(TracerCue tracer)
    {
        ArgumentNullException.ThrowIfNull(tracer);

        var along = tracer.To - tracer.From;
        var length = along.Length();
        // Life is (length - 2) / speed: a 22-unit shot at speed 40 lives 0.5 s. Starting one unit
        // out and travelling length - 2, the dash stops one unit short of the target. Shots of 2
        // units or less, zero or negative speed, and sprites outside a byte give no dash.
        var life = (length - 2) / tracer.Speed;
        if (tracer.Speed <= 0 || !float.IsFinite(life) || life <= 0 || tracer.Sprite is < 0 or > byte.MaxValue)
            return null;

        // Length is above 2 here, because life passed the check above.
        var direction = along / length;
        return new ParticleSpawn
        {
            Position = ToXna(tracer.From + direction),
            Velocity = ToXna(direction * tracer.Speed),
            Drag = 1, TTL = life, StartSize = 1, EndSize = 1,
            Color = Xna.Vector4.One, Sprite = (byte)tracer.Sprite, RotationAligned = true,
        };
    }

    void ClearBursts()
    {
        cues.Clear();
        bolts.Clear();
        discs.Clear();
        lights.Clear();
        tracers.Clear();
    }

    /// <summary>
    /// Fills <paramref name="into"/> with the bolts, discs and passing lights of this frame.
    /// </summary>
    void WriteBursts(SpellPictures into)
    {
        foreach (var bolt in bolts)
        {
            var from = ToXna(bolt.Cue.From);
            var to = ToXna(bolt.Cue.To);
            var colour = ToXna(bolt.Cue.Colour);
            into.Bolts.Add(new BoltPicture(from, to, colour,
                MathF.Sqrt(bolt.Life * 10), bolt.Shape));
            into.Lights.Add(new CapsuleLighting(from, to, BoltLightRadius,
                colour * BoltLightIntensity * MathF.Sqrt(bolt.Life), Xna.Vector3.Zero));
        }

        foreach (var disc in discs)
            into.Discs.Add(new DiscPicture(ToXna(disc.Centre),
                (1 - disc.Life) * disc.MaxRadius, discTurn,
                MathF.Min(1, 4 * disc.Life + 1), (int)disc.Elements));

        foreach (var passing in lights)
            into.Points.Add(new PointLighting(ToXna(passing.Position), passing.Radius,
                ToXna(passing.Colour) * passing.Brightness * passing.Intensity,
                Xna.Vector3.Zero, 1f, 0));
    }

    /// <summary>
    /// The elements of an element set, one at a time, in bit order.
    /// </summary>
    static IEnumerable<Elements> Bits(Elements elements) => Singles.Where(e => (elements & e) != 0);

    /// <summary>
    /// The lowercase name an element has in an effect name.
    /// </summary>
    static string Name(Elements element) => element.ToString().ToLowerInvariant();

    readonly List<(Entity?, AnimationCue)> cues = [];
    readonly List<Bolt> bolts = [];
    readonly List<Disc> discs = [];
    readonly List<PassingLight> lights = [];
    readonly List<(TracerCue Cue, float Wait)> tracers = [];
    /// <summary>
    /// The fixed seed repeats the same run of bolt shapes, clip picks and mine turns for the same
    /// order of events.
    /// </summary>
    readonly Random random = new(7);

    /// <summary>
    /// The beams whose end effects have been started, kept while they live.
    /// </summary>
    readonly HashSet<Beam> seen = new(ReferenceEqualityComparer.Instance);

    readonly Dictionary<Barrier, List<Posed>> barrierModels = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<SpellMine, Posed> mineModels = new(ReferenceEqualityComparer.Instance);

    // Per character, the self shield now shown and how it looks.
    readonly Dictionary<Character, (SelfShield Shield, SelfShieldLook Look)> selfShields = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<SpellShield, ShieldLook> shields = new(ReferenceEqualityComparer.Instance);

    // Whether each barrier's fall has been set off, and whether each mine's activation has been
    // shown. Kept only while the barrier or the mine is in the world.
    readonly Dictionary<Barrier, bool> barriers = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<SpellMine, bool> mines = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The models this play draws, for loading ahead.
    /// </summary>
    public static IEnumerable<string> ModelAssets =>
    [
        ..new[]
        {
            "iceBarrier0_mesh", "iceBarrier_animation", "icebarrier_geyser", "icebarrier_tesla",
            "iceBarrier_Earth", "earthBarrier0_mesh", "earthBarrier_animation", "earthBarrier_volcano",
            "mine",
        }.Select(m => EffectModels + m),
        TongueModel,
    ];

    /// <summary>
    /// A ground barrier’s root: facing its flattened <see cref="Barrier.Facing"/>, scaled and set
    /// into the ground by its growth.
    /// </summary>
    public static Matrix4x4 BarrierRoot(Barrier barrier)
    {
        ArgumentNullException.ThrowIfNull(barrier);

        static Vector3 Unit(Vector3 v) =>
            v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : -Vector3.UnitZ;

        // The facing is flattened so barriers stand upright; a vertical or zero facing falls back
        // to -Z.
        var facing = Unit(barrier.Facing with { Y = 0 });
        var side = Vector3.Normalize(Vector3.Cross(facing, Vector3.UnitY));
        var frame = new Matrix4x4(
            side.X, side.Y, side.Z, 0,
            (Vector3.Cross(side, facing) * 1).X, (Vector3.Cross(side, facing) * 1).Y, (Vector3.Cross(side, facing) * 1).Z, 0,
            -facing.X, -facing.Y, -facing.Z, 0,
            0, 0, 0, 1);

        var scale = Matrix4x4.CreateScale(barrier.Scale);
        var placed = frame;
        // The lift is 0.05 at scale 0 and nothing at scale 1; above scale 1 the barrier sits
        // lower.
        placed.Translation = barrier.Ground + Vector3.UnitY * (0.05f * (1 - barrier.Scale));
        return scale * placed;
    }

    /// <summary>
    /// The mesh and animation assets a barrier of <paramref name="spell"/> grows: an ice model
    /// when it has ice, an earth model when it has earth.
    /// </summary>
    public static IEnumerable<(string Mesh, string Clips)> BarrierModels(Spell spell)
    {
        // Water, cold, fire, lightning, steam or poison without arcane or life makes a wall-type
        // ice barrier.
        var wall = (spell.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Steam | Elements.Poison)) != 0
                   && (spell.Element & (Elements.Arcane | Elements.Life)) == 0;

        if (spell.Ice > 0)
        {
            // Earth takes precedence, then a lightning wall (tesla), then any wall (geyser), then
            // the plain mesh.
            yield return spell.Earth > 0 ? ("Models/Effects/iceBarrier_Earth", "Models/Effects/iceBarrier_Earth")
                : wall && spell.Lightning > 0 ? ("Models/Effects/icebarrier_tesla", "Models/Effects/icebarrier_tesla")
                : wall ? ("Models/Effects/icebarrier_geyser", "Models/Effects/icebarrier_geyser")
                : ("Models/Effects/iceBarrier0_mesh", "Models/Effects/iceBarrier_animation");
        }

        if (spell.Earth > 0)
        {
            // Unlike the ice wall, lightning alone does not make a volcano.
            var volcano = (spell.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Steam | Elements.Poison)) != 0
                          && (spell.Element & (Elements.Arcane | Elements.Life)) == 0;

            yield return volcano ? ("Models/Effects/earthBarrier_volcano", "Models/Effects/earthBarrier_volcano")
                : ("Models/Effects/earthBarrier0_mesh", "Models/Effects/earthBarrier_animation");
        }
    }

    void AgeModels(float dt)
    {
        runeTurn = (runeTurn + RuneTurn * dt) % (2 * MathF.PI);

        // Only solid barriers get models, once each; a barrier with no assets keeps an empty list
        // and is not tried again.
        foreach (var barrier in world.Entities.Entities.OfType<Barrier>().Where(b => b.IsSolid && !barrierModels.ContainsKey(b)))
        {
            var posed = BarrierModels(barrier.Spell).Select(m => Raise(m.Mesh, m.Clips, BarrierRoot(barrier)))
                .OfType<Posed>().ToList();
            // Update(0) fills Placed before Spout's follow closure first reads Placed[bone].
            posed.ForEach(m => m.Update(0));
            barrierModels[barrier] = posed;
            Spout(barrier, posed);
        }

        // The dictionaries are copied before iterating so entries can be removed inside the loop.
        foreach (var (barrier, posed) in barrierModels.ToList())
        {
            if (barrier.Manager is null || barrier.IsRemovable)
            {
                barrierModels.Remove(barrier);
                continue;
            }

            // A dying barrier sinks back into the ground.
            if (barrier.IsDead && posed.Count > 0 && posed[0].Speed > 0)
                foreach (var model in posed)
                    model.Sink(SinkClip(model));

            foreach (var model in posed)
            {
                // The root is rebuilt each frame because the barrier's scale and ground can
                // change.
                model.Root = BarrierRoot(barrier);
                model.Update(dt);
            }
        }

        // The mine: spun at random, sitting just below its position.
        foreach (var mine in world.Entities.Entities.OfType<SpellMine>().Where(m => !mineModels.ContainsKey(m)))
        {
            // Scaled 2.1, turned at random and set 0.1 below the mine. The random turn draws from
            // the same seeded generator as bolt shapes and barrier clips.
            var root = Matrix4x4.CreateScale(MineScale)
                       * Matrix4x4.CreateRotationY(random.NextSingle() * 2 * MathF.PI)
                       * Matrix4x4.CreateTranslation(mine.Position - Vector3.UnitY * 0.1f);

            // A mine is only recorded when the asset and its "Take 001" clip exist. Otherwise it
            // is tried again next frame.
            if (models("Models/Effects/mine") is { } asset
                && asset.Clips.GetValueOrDefault("Take 001") is { } clip)
                mineModels[mine] = new Posed("Models/Effects/mine", asset, clip, MineClipSpeed, root);
        }

        foreach (var (mine, posed) in mineModels.ToList())
        {
            if (mine.IsDead || mine.Manager is null)
                mineModels.Remove(mine);
            else
                posed.Update(dt);
        }
    }

    /// <summary>
    /// The jet a barrier vents from the <c>effect0</c> bone of its first model that has one,
    /// while the barrier is striking.
    /// </summary>
    void Spout(Barrier barrier, IReadOnlyList<Posed> posed)
    {
        if (posed.FirstOrDefault(model => model.Model.Skeleton.IndexOf("effect0") >= 0) is not { } jetting
            || JetElement(barrier.Spell) is not { } element)
            return;

        var asset = element == Elements.Lightning ? "barrier_ice_tesla" : "barrier_geyser_" + element.ToString().ToLowerInvariant();
        var bone = jetting.Model.Skeleton.IndexOf("effect0");
        effects.Follow(
            new Jet(barrier),
            asset,
            () => barrier.Manager is null || barrier.IsDead || !barrier.IsStriking
                ? null : Matrix4x4.CreateRotationY(MathF.PI) * jetting.Placed[bone]);
    }

    /// <summary>
    /// The element of a barrier's jet: lightning when it has any, else the strongest of water,
    /// cold, fire and steam; null when it has none of them.
    /// </summary>
    public static Elements? JetElement(Spell spell)
    {
        // The search uses a strict >, so an earlier element in the list wins a tie. Amounts of
        // zero or less give null.
        if (spell.Lightning > 0)
            return Elements.Lightning;

        Elements? best = null;
        var height = 0f;
        foreach (var element in new[] { Elements.Water, Elements.Cold, Elements.Fire, Elements.Steam })
            if (spell[element] > height) 
            { 
                best = element; 
                height = spell[element]; 
            }

        return best;
    }

    /// <summary>
    /// The clip a dying barrier model sinks along: the first of its ice or earth animation, where
    /// that animates any of the model's bones; its own clip otherwise.
    /// </summary>
    AnimationClip SinkClip(Posed model)
    {
        // Asset names containing "ice" sink along the ice animation and others along the earth
        // one. The clip taken is the first by name. The model keeps its own clip if that animation
        // touches none of its bones.
        var clip = models(model.Asset.Contains("ice", StringComparison.OrdinalIgnoreCase)
                ? "Models/Effects/iceBarrier_animation" : "Models/Effects/earthBarrier_animation") is { } asset
            ? asset.Clips.Values.OrderBy(c => c.Name, StringComparer.Ordinal).FirstOrDefault()
            : null;

        var channels = clip?.Channels;
        return channels is null || !model.Model.Skeleton.Bones.Any(b => channels.ContainsKey(b.Name))
            ? model.Clip : clip!;
    }

    /// <summary>
    /// One barrier model raised at its place with one clip chosen at random from its animation;
    /// null where an asset is missing.
    /// </summary>
    Posed? Raise(string mesh, string clips, Matrix4x4 root)
    {
        if (models(mesh) is not { } asset
            || models(clips) is not { Clips.Count: > 0 } animation)
            return null;

        // Sorting by name makes the random pick depend only on the seed, not on the dictionary's
        // order.
        var all = animation.Clips.Values.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

        return new Posed(mesh, asset, all[random.Next(all.Count)], BarrierClipSpeed, root);
    }

    void AgeSelfShields(float dt)
    {
        // A shield appearing replaces the one shown before.
        foreach (var wizard in world.Entities.Entities.OfType<Character>())
        {
            // A different active shield instance replaces the one shown; a replaced armour falls
            // away first.
            if (wizard.SelfShield is SelfShield { IsActive: true } shield
                && (!selfShields.TryGetValue(wizard, out var shown) || shown.Shield != shield))
            {
                if (selfShields.TryGetValue(wizard, out var departing) && departing.Shield.IsArmour)
                    FallAway(wizard.Position, departing.Shield.Spell);
                selfShields[wizard] = (shield, new SelfShieldLook());
            }
        }

        foreach (var (wizard, shown) in selfShields.ToList())
            if (wizard.Manager is null || wizard.SelfShield != shown.Shield || !shown.Shield.IsActive)
            {
                selfShields.Remove(wizard);

                if (shown.Shield.IsArmour)
                    FallAway(wizard.Position, shown.Shield.Spell);
            }
            else
            {
                shown.Look.Update(dt, shown.Shield);
            }
    }

    /// <summary>
    /// The earth and ice armours breaking away where a shell ended.
    /// </summary>
    void FallAway(Numerics.Vector3 at, Spell spell)
    {
        if (spell[Elements.Earth] > 0)
            effects.Once("barrier_earth_death", Matrix4x4.CreateTranslation(at));
        if (spell[Elements.Ice] > 0)
            effects.Once("barrier_ice_death", Matrix4x4.CreateTranslation(at));
    }

    /// <summary>
    /// A self shield struck: a pure shield's hit effect and flash, or the earth and ice armour
    /// hit effects.
    /// </summary>
    void Strike(SelfShieldHitCue hit)
    {
        // The 0.1 x offset keeps Normalize off a zero vector when the hit lands on the owner's
        // position.
        var away = Vector3.Normalize(hit.At - hit.Owner.Position + new Vector3(0.1f, 0, 0));
        var burst = EffectDirector.Facing(hit.At, away);

        if (!hit.Shield.IsArmour)
        {
            effects.Once("pure_self_shield_hit", burst);

            // Only the shield still shown for that owner flashes.
            if (selfShields.TryGetValue(hit.Owner, out var shown) && shown.Shield == hit.Shield)
                shown.Look.SinceHit = 0;

            return;
        }

        if (hit.Shield.Spell.Earth > 0)
            effects.Once("earth_self_shield_hit", burst);
        if (hit.Shield.Spell.Ice > 0)
            effects.Once("ice_self_shield_hit", burst);
    }

    /// <summary>
    /// The armour shells worn by wizards: bit 1 earth, bit 2 ice, on the wizard's own pose.
    /// </summary>
    void WriteArmours(List<DrawnModel> into)
    {
        foreach (var (wizard, (shield, _)) in selfShields)
        {
            // Earth sets bit 1 and ice sets bit 2; both give 3.
            var clads = (shield.Spell.Earth > 0 ? 1 : 0) | (shield.Spell.Ice > 0 ? 2 : 0);

            if (shield.IsArmour && clads != 0)
            {
                var bones = wizard.BoneTransforms;
                if (bones.Length > 0)
                    into.Add(new DrawnModel(Armour, wizard.RootMatrix(), bones.ToArray(), Vector3.One, clads, null));
            }
        }
    }

    /// <summary>
    /// The pure shields' bubbles, drawn on each wizard's own pose.
    /// </summary>
    void WriteBubbles(SpellPictures into)
    {
        foreach (var (wizard, (shield, look)) in selfShields)
        {
            if (shield.IsArmour || looks(wizard.Template) is not { } template)
                continue;

            var bones = wizard.BoneTransforms;
            if (bones.Length > 0)
            {
                var posed = new Xna.Matrix[bones.Length];
                for (var i = 0; i < bones.Length; i++)
                    posed[i] = ModelCache.Xna(bones[i]);

                into.Bubbles.Add(new BubblePicture(template.Asset, posed,
                    ToXna(wizard.Position), ToXna(wizard.Body.Facing),
                    look.Brightness, ToXna2(look.Noise0), ToXna2(look.Noise1), ToXna2(look.Noise2)));
            }
        }
    }

    void AgeShields(float dt)
    {
        // Shields are only picked up while alive, so one first seen dead is never drawn.
        foreach (var shield in world.Entities.Entities.OfType<SpellShield>().Where(shield => !shields.ContainsKey(shield) && !shield.IsDead))
            shields[shield] = new ShieldLook(shield);

        foreach (var (shield, look) in shields.ToList())
        {
            look.Update(dt, !shield.IsDead && shield.HitPoints > 0 && shield.Manager is not null);

            if (look.IsGone)
                shields.Remove(shield);
        }
    }

    void Strike(ShieldHitCue hit)
    {
        // Hits on shields not being shown are ignored.
        if (shields.TryGetValue(hit.Shield, out var look))
            look.Hit(hit.At, hit.Amount); 
    }

    /// <summary>
    /// The shields shown this frame.
    /// </summary>
    void WriteShields(SpellPictures into)
    {
        foreach (var look in shields.Values)
            into.Shields.Add(Picture(look));
    }

    /// <summary>
    /// What drawing a shield is made of: its frame facing the way it was cast, scaled to its
    /// shell radius unless it is a wall, its colour, fade, noise and ripples.
    /// </summary>
    public static ShieldPicture Picture(ShieldLook look)
    {
        ArgumentNullException.ThrowIfNull(look);

        var shield = look.Shield;
        var facing = shield.Facing;
        var side = Vector3.Normalize(Vector3.Cross(shield.Facing, Vector3.UnitY));
        var sky = Vector3.Normalize(Vector3.Cross(side, facing));
        var frame = new Xna.Matrix(side.X, side.Y, side.Z, 0,
            sky.X, sky.Y, sky.Z, 0,
            -facing.X, -facing.Y, -facing.Z, 0,
            0, 0, 0, 1);

        // A disc shield's edge is cos(π/4) ≈ 0.707; walls and spheres use -1.
        var (form, edge) = shield.Shape switch
        {
            ShieldShape.Disc => (ShieldForm.Disc, MathF.Cos(float.Pi / 4)),
            ShieldShape.Wall => (ShieldForm.Wall, -1f),
            _ => (ShieldForm.Sphere, -1f),
        };

        var scale = form == ShieldForm.Wall
            ? frame
            : Xna.Matrix.CreateScale(shield.ShellRadius) * frame
                * Xna.Matrix.CreateRotationX(Degrees(-40));
        scale.Translation = ToXna(shield.Position);

        var value = new ShieldPicture(form, scale, ToXna(shield.Colour),
            look.Fade, ToXna2(look.Noise0), ToXna2(look.Noise1), ToXna2(look.Noise2),
            [.. look.Ripples], edge, ToXna(facing),
            MathF.Ceiling(shield.ShellRadius * 0.666f));
        return value;
    }

    private static float Degrees(float degrees) => degrees * MathF.PI / 180;

    static Xna.Vector2 ToXna2(Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// Barriers rising and falling, and mines activating and going off.
    /// </summary>
    void WatchStanding()
    {
        foreach (var barrier in world.Entities.Entities.OfType<Barrier>().Where(b => !barriers.ContainsKey(b)))
        {
            // False means the fall has not been set off. A barrier first seen already dead rises
            // and falls in the same update.
            barriers[barrier] = false;
            Rise(barrier);
        }

        foreach (var (barrier, seen) in barriers.ToList())
        {
            var gone = barrier.Manager is null || barrier.IsRemovable;
            if (!seen && (barrier.IsDead || gone))
            {
                barriers[barrier] = true;
                Fall(barrier);
            }

            if (gone)
                barriers.Remove(barrier);
        }

        foreach (var mine in world.Entities.Entities.OfType<SpellMine>().Where(m => !mines.ContainsKey(m)))
            mines[mine] = false;

        foreach (var (mine, seen) in mines.ToList())
        {
            if (!seen && mine.IsLit)
            {
                mines[mine] = true;
                effects.Once("mine_activation", EffectDirector.Facing(mine.Position, -Vector3.UnitZ));
            }

            if (mine.IsDead || mine.Manager is null)
            {
                // An explosion is shown only for a mine that went off, not for one merely removed.
                if (mine.HasGoneOff)
                    effects.Once("mine_explosion", EffectDirector.Facing(mine.Position, -Vector3.UnitZ));

                mines.Remove(mine);
            }
        }
    }

    /// <summary>
    /// A barrier being put up: the spawn effects of a solid one's ice and earth, or the running
    /// effect of a wall of its element.
    /// </summary>
    void Rise(Barrier barrier)
    {
        if (!barrier.IsSolid) 
        {
            if (WallElement(barrier.Spell) is { } wall)
                effects.Follow(new BarrierWall(barrier), "barrier_" + Name(wall) + "1_b",
                    () => barrier.Manager is null || barrier.IsDead ? null
                        : Matrix4x4.CreateScale(barrier.Scale) * EffectDirector.Facing(barrier.Position, barrier.Facing));

            return;
        }

        foreach (var (element, asset) in new[] { (Elements.Ice, "barrier_ice_spawn"), (Elements.Earth, "barrier_earth_spawn") })
            if ((barrier.Spell.Element & element) != 0)
                effects.Once(asset, EffectDirector.Facing(barrier.Ground, barrier.Facing));
    }

    /// <summary>
    /// The fall of a solid barrier: an explosion where it carries arcane or life, otherwise the
    /// death effects of its ice and earth.
    /// </summary>
    void Fall(Barrier barrier)
    {
        if (!barrier.IsSolid) 
            return; 

        // Arcane or life barriers break with the mine explosion instead of ice and earth debris.
        if ((barrier.Spell.Element & (Elements.Arcane | Elements.Life)) != 0)
        {
            effects.Once("mine_explosion", EffectDirector.Facing(barrier.Position, barrier.Facing));
            return;
        }

        foreach (var (element, asset) in new[] { (Elements.Ice, "barrier_ice_death"), (Elements.Earth, "barrier_earth_death") })
            if ((barrier.Spell.Element & element) != 0)
                effects.Once(asset, EffectDirector.Facing(barrier.Ground, barrier.Facing));
    }

    /// <summary>
    /// The element of a wall: steam or lightning where it has lightning, else the strongest of
    /// water, cold, fire and steam. <c>Null</c> where it has none of them.
    /// </summary>
    public static Elements? WallElement(Spell spell)
    {
        // Lightning with steam gives a steam wall; lightning alone gives a lightning wall.
        if (spell.Lightning > 0)
            return spell.Steam > 0 ? Elements.Steam : Elements.Lightning;

        Elements? best = null;
        var height = 0f;
        foreach (var element in new[] { Elements.Water, Elements.Cold, Elements.Fire, Elements.Steam })
            if (spell[element] > height) 
            { 
                best = element; 
                height = spell[element]; 
            }

        return best;
    }

    public void WriteModels(List<DrawnModel> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        foreach (var (barrier, posed) in barrierModels)
        {
            foreach (var model in posed)
                into.Add(new DrawnModel(model.Asset, model.Root, [.. model.Skinned], Vector3.One, -1, null));

            // The runes turn slowly on the ground under a life or arcane barrier.
            var runes = ((barrier.Spell.Element & Elements.Life) != 0 ? "runesLife" : (barrier.Spell.Element & Elements.Arcane) != 0 ? "runesArcane" : null);
            if (runes is not null)
                into.Add(new DrawnModel(EffectModels + runes,
                    Matrix4x4.CreateRotationY(runeTurn) * Matrix4x4.CreateTranslation(barrier.Ground),
                    null, Vector3.One, -1, null));
        }

        foreach (var (mine, posed) in mineModels)
            into.Add(new DrawnModel(posed.Asset, posed.Root, [.. posed.Skinned], SpellColours.Of(mine.Spell), -1, MineGlow));

        WriteArmours(into);
        WriteTongues(into);
    }

    void WriteTongues(List<DrawnModel> into)
    {
        if (models(TongueModel) is not { } tongue)
            return;

        var bones = tongue.Skeleton.Bones;
        // IndexOf gives -1 for a missing joint, which is then left at identity.
        int startJoint = tongue.Skeleton.IndexOf("joint1"), endJoint = tongue.Skeleton.IndexOf("joint2");
        foreach (var frog in world.Entities.Entities.OfType<FrogTongue>().Where(i => !i.IsDead))
        {
            // joint1 sits at the tongue's start and joint2 at its end; the rest keep identity.
            var skinned = new Matrix4x4[bones.Count];
            Array.Fill(skinned, Matrix4x4.Identity);
            if (startJoint >= 0)
                skinned[startJoint] = bones[startJoint].InverseBindPose * (frog.Orientation with { Translation = frog.Start });
            if (endJoint >= 0)
                skinned[endJoint] = bones[endJoint].InverseBindPose * (frog.Orientation with { Translation = frog.End });

            into.Add(new DrawnModel(TongueModel, Matrix4x4.CreateTranslation(frog.Start), skinned, Vector3.One, -1, null));
        }
    }

    /// <summary>
    /// Only single-bit values up to Poison, so combined values never reach effect names.
    /// </summary>
    static readonly Elements[] Singles = Enum.GetValues<Elements>()
        .Where(e => e > 0 && e <= Elements.Poison && BitOperations.IsPow2((int)e)).ToArray();

    static readonly (Elements, BeamRows)[] RowsOf =
    [
        (Elements.Water, BeamRows.Water), (Elements.Cold, BeamRows.Cold), (Elements.Fire, BeamRows.Fire), (Elements.Lightning, BeamRows.Lightning),
        (Elements.Steam, BeamRows.Steam), (Elements.Poison, BeamRows.Poison)
    ];

    sealed class Bolt(LightningCue cue, int shape)
    {
        public LightningCue Cue { get; } = cue;

        public int Shape { get; } = shape;

        public float Life { get; set; } = cue.Life;
    }

    sealed class Disc
    {
        public Disc(Numerics.Vector3 centre, float radius, Elements elements)
        {
            Centre = centre;
            MaxRadius = radius;
            Elements = elements;
            Life = 1;
        }

        public Numerics.Vector3 Centre { get; }

        public float MaxRadius { get; }

        public Elements Elements { get; }

        public float Life { get; set; }
    }

    /// <summary>
    /// A light that waits <c>time</c>, comes on at full brightness and then fades out at its
    /// speed; out when it is dark again.
    /// </summary>
    public sealed class PassingLight(Numerics.Vector3 position, Numerics.Vector3 colour, float intensity, float radius, float speed, float time)
    {
        readonly float speed = speed;
        float time = time;
        bool going;

        public Numerics.Vector3 Position { get; } = position;

        public Numerics.Vector3 Colour { get; } = colour;

        public float Intensity { get; } = intensity;

        public float Radius { get; } = radius;

        /// <summary>
        /// How bright the lamp is now.
        /// </summary>
        public float Brightness { get; private set; }

        /// <summary>
        /// Spent: it has faded out after coming on.
        /// </summary>
        public bool IsOut { get; private set; }

        public void Update(float dt)
        {
            time -= dt;
            if (!going && time <= 0)
            {
                going = true;
                Brightness = 1;
                return;
            }

            // Before the wait runs out, the light ramps up by dt·speed, capped at 1. When the wait
            // ends it snaps to 1 and from then on only fades. For example, speed 2 and time 0.25
            // reach 0.5 by the end of the wait, then go dark 0.5 s after.
            Brightness = going ? Brightness - dt * speed : MathF.Min(1, Brightness + dt * speed);
            IsOut = going && Brightness <= 0;
        }
    }

    /// <summary>
    /// The key of a gun's ejected shells effect.
    /// </summary>
    sealed record Shells(Item Gun);

    /// <summary>
    /// The key of one end effect of a beam: its source, or where it hits.
    /// </summary>
    sealed record BeamEnd(Beam Beam, bool Hit);

    /// <summary>
    /// The key of a barrier's jet effect.
    /// </summary>
    sealed record Jet(Barrier Barrier);

    /// <summary>
    /// The key of a wall barrier's running effect.
    /// </summary>
    sealed record BarrierWall(Barrier Barrier);

    /// <summary>
    /// An animated model playing one clip at a speed, placed at its root.
    /// </summary>
    public sealed class Posed
    {
        public Posed(string asset, AnimatedModel model, AnimationClip clip, float speed, Matrix4x4 root)
        {
            Asset = asset;
            Model = model;
            Clip = clip;
            Speed = speed;
            // A clip played backwards starts from its end.
            Time = speed < 0 ? clip.Duration : 0;
            Root = root;
            Placed = new Matrix4x4[model.Skeleton.Bones.Count];
            Skinned = new Matrix4x4[model.Skeleton.Bones.Count];
        }

        public string Asset { get; }

        public AnimatedModel Model { get; }

        public AnimationClip Clip { get; private set; }

        public float Speed { get; private set; }

        public float Time { get; private set; }

        public Matrix4x4 Root { get; set; }

        public Matrix4x4[] Placed { get; }

        public Matrix4x4[] Skinned { get; }

        public void Play(AnimationClip clip, float speed) =>
            (Clip, Speed, Time) = (clip, speed, speed < 0 ? clip.Duration : 0);

        /// <summary>
        /// Plays <paramref name="clip"/> backwards from where this one stands.
        /// </summary>
        public void Sink(AnimationClip clip) =>
            (Clip, Speed, Time) = (clip, -2, Math.Min(Time, clip.Duration));

        public void Update(float dt)
        {
            // Time is clamped rather than wrapped, so a clip holds its last frame, or its first
            // when playing backwards.
            Time = Math.Clamp(Time + dt * Speed, 0, Clip.Duration);

            var bones = Model.Skeleton.Bones;
            Span<BonePose> pose = stackalloc BonePose[bones.Count];
            for (var i = 0; i < bones.Count; i++)
                pose[i] = Clip.Channels?.TryGetValue(bones[i].Name, out var keys) == true
                    ? Skeleton.ChannelAt(keys, Time, Clip.Duration, false) : bones[i].BindPose;

            Model.Skeleton.Place(pose, Root, Placed, Skinned);
        }
    }

    /// <summary>
    /// How a self shield looks: drifting noise, faster the more it is damaged, and a flash
    /// when struck.
    /// </summary>
    public sealed class SelfShieldLook
    {
        public Vector2 Noise0 { get; private set; }

        public Vector2 Noise1 { get; private set; }

        public Vector2 Noise2 { get; private set; }

        /// <summary>
        /// SinceHit 0 gives 4 + 0.333·60 ≈ 24, falling back to 4 after 0.333 s.
        /// </summary>
        public float Brightness => BubbleBrightness + MathF.Max(FlashTime - SinceHit, 0) * FlashGain;

        public void Update(float dt, SelfShield shield)
        {
            SinceHit += dt;
            // Same drift as a spell shield, but measured against the shield's own maximum: full
            // health gives 0.05, none gives 0.55.
            var drift = 0.5f * (shield.MaxHitPoints - Math.Clamp(shield.HitPoints, 0, shield.MaxHitPoints)) / shield.MaxHitPoints + 0.05f;
            Noise2 += new Vector2(0, -drift * dt);
            Noise0 += new Vector2(-0.7f * drift * dt, 0.3f * drift * dt);
            Noise1 += new Vector2(0.4f * drift * dt, 0.7f * drift * dt);
        }

        /// <summary>
        /// Starting above FlashTime means a newly shown shield does not flash.
        /// </summary>
        public float SinceHit { get; set; } = 1;
    }

    /// <summary>
    /// How a spell shield looks: fading in and out, drifting noise, and ripples where struck.
    /// </summary>
    public sealed class ShieldLook(SpellShield shield)
    {
        public SpellShield Shield { get; } = shield;

        public float Fade { get; private set; }

        public Vector2 Noise0 { get; private set; }

        public Vector2 Noise1 { get; private set; }

        public Vector2 Noise2 { get; private set; }

        public Xna.Vector4[] Ripples { get; } = new Xna.Vector4[16];

        public bool IsGone { get; private set; }

        public void Update(float dt, bool standing)
        {
            // Fade moves toward its target by a share of the gap each update. At dt 1/60 that
            // share is about 0.42 rising (FadeIn 25) and about 0.17 falling (FadeOut 10). The
            // shield is gone once fading under 0.01.
            Fade += ((standing ? 1 : 0) - Fade) * MathF.Min(1, dt * (standing ? FadeIn : FadeOut));
            IsGone = !standing && Fade <= 0.01f;

            // Drift runs from 0.05 at 5000 hit points to 0.55 at none. At 2500 it is 0.3. Hit
            // points outside 0..5000 are clamped first.
            var drift = 0.5f * (5000f - Math.Clamp(Shield.HitPoints, 0f, 5000f)) / 5000f + 0.05f;
            Noise2 += new Vector2(0, -drift * dt);
            Noise0 += new Vector2(-0.7f * drift * dt, 0.3f * drift * dt);
            Noise1 += new Vector2(0.4f * drift * dt, 0.7f * drift * dt);

            for (var i = 0; i < Ripples.Length; i++)
                Ripples[i].W = MathF.Max(0, Ripples[i].W - RippleFade * dt);
        }

        /// <summary>
        /// A ripple where the shield was struck, strengthening one already there.
        /// </summary>
        public void Hit(Vector3 at, float amount)
        {
            // The amount is truncated to whole units before scaling: 40 gives 1, 400 or more gives
            // the cap of 10. Amounts under 1 give no ripple.
            var strength = Math.Clamp((int)amount * 0.025f, 0f, RippleMost);
            if (strength <= 0)
                return;

            // The scan stops at the first free slot, so a nearby ripple in a later slot is not
            // strengthened. With all 16 slots busy and none near, the hit is dropped.
            for (var i = 0; i < Ripples.Length; i++)
            {
                var ripple = Ripples[i];
                if (ripple.W <= 0)
                {
                    Ripples[i] = new Xna.Vector4(at.X, at.Y, at.Z, strength);
                    return;
                }

                // A squared distance under 0.2 means within about 0.45 units.
                if (Vector3.DistanceSquared(new Vector3(ripple.X, ripple.Y, ripple.Z), at) < 0.2f)
                {
                    Ripples[i].W = MathF.Min(RippleMost, ripple.W + strength);
                    return;
                }
            }
        }
    }
}
