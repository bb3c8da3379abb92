/*
 * Runs one level made of several scenes, moving a single shared GameWorld between them. Each
 * scene's model, script runtime, navigation mesh and liquids are built lazily by Prepare.
 * ChangeScene records a pending move and an optional fade-out, and Tick runs the change once the
 * fade has run down. The change leaves the old scene, storing its entities, then enters the new
 * one: collision is loaded, kept entities come back and players are placed. Checkpoints snapshot
 * every scene's script state and entities along with game state, and RestartAtCheckpoint and
 * Resume tear the world down with Empty and rebuild it from one. Script requests that are not
 * scene changes are queued for the caller to drain with TakeRequests.
 */
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Physics;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Navigation;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using CharacterBody = TelreLin.Physics.Characters.CharacterBody;

namespace TelreLin.Engine.Scripting;

/// <summary>One level being played — its scenes and the moving between them.</summary>
public sealed class PlayedLevel
{
    /// <summary>
    /// Source of scene definitions and models, read in the constructor and in Prepare.
    /// </summary>
    private readonly ILevelContent content;
    /// <summary>
    /// Keyed by LevelScene.Key; TryAdd in the constructor means a later scene with the same key is
    /// dropped and the first one stays.
    /// </summary>
    private readonly Dictionary<int, LevelScene> scenes = new();
    /// <summary>
    /// Requests for the caller, filled by Tick, Change and RestartAtCheckpoint and emptied only by
    /// TakeRequests or a restart.
    /// </summary>
    private readonly Queue<ScriptRequest> requests = new();
    /// <summary>
    /// Avatars stored when a scene is left, waiting for PlacePlayers on the next Enter; End and
    /// Empty discard whatever is still here.
    /// </summary>
    private readonly List<Entity> waitingAvatars = new();
    private readonly ScriptRegistry registry;
    /// <summary>
    /// The static meshes currently added to physics for the scene in charge; every path that takes
    /// a scene down removes them and resets this to empty.
    /// </summary>
    private IReadOnlyList<StaticMesh> collision = [];
    /// <summary>
    /// The scene change waiting to happen, or null; a second ChangeScene before Change runs
    /// overwrites the first.
    /// </summary>
    private (SpawnPoint To, ScriptTransition Transition, float Time, bool Keep, Action<ScriptScene>? Entered)? pending;
    /// <summary>
    /// Seconds of fade-out left before the pending change; transitionInLeft below counts the
    /// fade-in after it.
    /// </summary>
    private float transitionLeft;
    private float transitionInLeft;

    public ScriptLevel Level { get; } = new();

    /// <summary>
    /// Throws on a null definition, content or world; missing services fall back to a fresh
    /// LevelServices, ScriptGame and engine registry.
    /// </summary>
    public PlayedLevel(LevelDefinition definition, ILevelContent content, GameWorld world, LevelServices? services = null)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        this.content = content ?? throw new ArgumentNullException(nameof(content));
        World = world ?? throw new ArgumentNullException(nameof(world));
        Services = services ?? new LevelServices();
        Game = Services.Game ?? new ScriptGame();
        registry = Services.Registry ?? ScriptRegistry.Engine();
        // Checkpoint requests are handled the moment the stage raises them, rather than waiting
        // for Tick to collect requests.
        Level.Stage.Requested += OnRequested;
        foreach (string file in definition.Scenes)
        {
            // Only the scene data is read here; model, scripts and navigation wait for Prepare.
            LevelScene scene = new(content.Scene(file));
            scenes.TryAdd(scene.Key, scene);
        }
    }

    public LevelDefinition Definition { get; }
    public GameWorld World { get; }
    public LevelServices Services { get; }
    public ScriptGame Game { get; }
    public IEnumerable<LevelScene> Scenes => scenes.Values;
    public LevelScene? Find(int key) => scenes.GetValueOrDefault(key);
    /// <summary>
    /// Names are hashed lowercase with LegacyStringHash.Lower, the same key Tick builds from a
    /// ChangeSceneRequest.
    /// </summary>
    public LevelScene? Find(string name) => Find(LegacyStringHash.Lower(name));
    public LevelScene? Current { get; private set; }
    public LevelCheckpoint? Checkpoint { get; private set; }

    /// <summary>Start the scene the level names, with no transition.</summary>
    public void Start()
    {
        // Does nothing when a scene is already running or the level lists no scenes.
        if (Current is not null || Definition.Scenes.Count == 0)
        {
            return;
        }
        // The first listed scene's file name, without extension, is handed to SpawnPoint.Of along
        // with Definition.Start; a resulting key that names no scene is an error.
        string scene = Path.GetFileNameWithoutExtension(Definition.Scenes[0]);
        SpawnPoint to = SpawnPoint.Of(Definition.Start, scene);
        if (!scenes.ContainsKey(to.Scene))
        {
            throw new InvalidDataException($"level {Definition.Name}: no scene \"{Definition.Start.Scene}\" to start in");
        }
        // With no current scene ChangeScene calls Change at once, so the scene is entered before
        // Start returns.
        ChangeScene(to, ScriptTransition.None, 0f, false);
    }

    /// <summary>Stop playing and take the scene down.</summary>
    public void End()
    {
        // Scripts are told to leave before their entities and geometry are taken away.
        Current?.Scripts?.Leave();
        // The level's own entities go with it; the standing avatars are shared between the scenes of
        // the run and are handed over when each one leaves.
        IEnumerable<Entity> rest = scenes.Values.SelectMany(s => s.Kept);
        // Distinct keeps an entity held in two lists from being discarded twice, and ToList fixes
        // the set before any discarding starts.
        foreach (Entity left in rest.Concat(waitingAvatars).Distinct().ToList())
        {
            World.Entities.Discard(left);
        }
        foreach (LevelScene scene in scenes.Values)
        {
            scene.Kept.Clear();
        }
        waitingAvatars.Clear();
        World.Entities.Clear();
        foreach (StaticMesh mesh in collision)
        {
            World.Physics.RemoveLevelMesh(mesh);
        }
        collision = [];
        World.Liquids.Clear();
        // Current is still set at this point so its animated parts can be unloaded; it is cleared
        // only at the very end.
        if (Current?.Scripts is { } leaving)
        {
            LevelCollision.UnloadParts(leaving.Places);
        }
        Current = null;
    }

    /// <summary>Move to another scene of the level. <paramref name="keep"/> keeps the ones left behind alive, for coming back to.</summary>
    public void ChangeScene(SpawnPoint to, ScriptTransition transition, float time, bool keep, Action<ScriptScene>? entered = null)
    {
        ArgumentNullException.ThrowIfNull(to);
        // A scene key the level doesn't have is ignored without error.
        if (!scenes.ContainsKey(to.Scene))
        {
            return;
        }
        pending = (to, transition, time, keep, entered);
        // A fade happens only for a real transition lasting at least float.Epsilon; with time 0.5
        // the fade-out counter starts at 0.5 and the stage shows an outgoing transition.
        bool blending = transition != ScriptTransition.None && time >= float.Epsilon;
        transitionLeft = blending ? time : 0f;
        Level.Stage.Transition = blending ? new SceneTransition(transition, time, Out: true) : null;
        // On the first scene there is nothing to fade from, so the change runs now; otherwise Tick
        // runs it when transitionLeft reaches zero.
        if (Current is null)
        {
            Change();
        }
    }

    public void Tick(float dt)
    {
        ScriptScene? scene = Current?.Scripts;
        if (scene is null)
        {
            // Nothing runs before a scene has been entered.
            return;
        }
        // Physics and entities first, then the kill plane, level logic and scene scripts, so
        // requests gathered below reflect this frame.
        World.Tick(dt);
        FallOut();
        Level.Update(dt, Game.InCutscene);
        scene.Update(dt);
        KeepUnarmed();
        foreach (ScriptRequest request in Level.Stage.TakeRequests())
        {
            if (request is ChangeSceneRequest change)
            {
                // The requested scene name is hashed to a key, and SaveNpcs becomes the keep flag
                // that stores the left scene's entities.
                ChangeScene(new SpawnPoint(LegacyStringHash.Lower(change.Scene), change.SpawnPoints, change.SpawnPlayers), change.Transition, change.Time, change.SaveNpcs, change.Entered);
            }
            else
            {
                requests.Enqueue(request);
            }
        }

        // With time 0.5 and dt 0.2 the counter goes 0.3, 0.1, -0.1 and the change runs on the
        // third tick; with no fade it runs on the next tick. When Change declines because physics
        // is stepping, pending stays set and the next tick tries again.
        if (pending is not null && (transitionLeft -= dt) <= 0f)
        {
            Change();
        }
        else if (Level.Stage.Transition is { Out: false } && (transitionInLeft -= dt) <= 0f)
        {
            Level.Stage.Transition = null;
        }
    }

    private void OnRequested(ScriptRequest request)
    {
        if (request is CheckpointRequest checkpoint)
        {
            TakeCheckpoint(checkpoint.SpawnPoints, checkpoint.Ignore);
        }
    }

    /// <summary>
    /// Copies the queue out and empties it, so each request is handed over once.
    /// </summary>
    public IReadOnlyList<ScriptRequest> TakeRequests()
    {
        ScriptRequest[] value = requests.ToArray();
        requests.Clear();
        return value;
    }

    /// <summary>Mark the level's current part; player deaths bring it back.</summary>
    public LevelCheckpoint TakeCheckpoint(IReadOnlyList<Matrix4x4> spawnPoints, IReadOnlyList<int> ignored)
    {
        ArgumentNullException.ThrowIfNull(spawnPoints);
        ArgumentNullException.ThrowIfNull(ignored);
        // The current scene's entities are live in the world, while another scene's are in its
        // Kept list; entities still pending from an earlier checkpoint are saved too. States that
        // EntityState.Of can't make are dropped by OfType.
        Dictionary<int, SceneCheckpoint> snapshots = scenes.Values.ToDictionary(s => s.Key, s =>
        {
            bool first = s.IsFirstEntry;
            ScriptScene.Snapshot? script = s.Scripts?.Save();
            List<EntityState> kept = [];
            kept.AddRange((s == Current ? World.Entities.Entities : s.Kept).Select(EntityState.Of).OfType<EntityState>());
            kept.AddRange(s.Pending);
            return new SceneCheckpoint(first, script, kept);
        });
        // Unlocked magicks are ORed across players, so masks 0b01 and 0b10 save as 0b11, and
        // Respawn gives every player that combined set.
        ulong unlocked = (World.Session?.Players ?? []).Aggregate(0UL, (all, p) => all | p.UnlockedMagicks);
        // Scene key 0 is recorded when no scene is current.
        LevelCheckpoint result = new LevelCheckpoint(Current?.Key ?? 0, Level.Save(), snapshots,
            spawnPoints.ToArray(), ignored.ToArray(), unlocked)
        {
            Dialogs = Game.Dialogs?.Save(),
            Sounds = Game.Sounds?.Save(),
            Sections = (Game.DefaultAvatarSection, Game.UnequipWeaponsSection),
        };
        return Checkpoint = result;
    }

    /// <summary>Restart at the last checkpoint, with the scenes and the world the way it was there.</summary>
    public bool RestartAtCheckpoint()
    {
        LevelCheckpoint? checkpoint = Checkpoint;
        // Returns false, changing nothing, when there is no checkpoint, its scene is unknown, or
        // physics or the entity manager is mid-update.
        if (checkpoint is null || !scenes.TryGetValue(checkpoint.Scene, out LevelScene? target)
            || World.Physics.IsStepping || World.Entities.IsBusy)
        {
            return false;
        }
        int was = Current?.Key ?? 0;
        // A half-done scene change is dropped so it can't fire after the restart.
        pending = null;
        Game.InCutscene = false;
        Game.BossFight.Reset(Game);
        Game.HealthBar.Reset();
        Level.Stage.Reset();
        Game.Tutorial.Forget();
        Game.Tutorial.Hint = null;
        Game.Dialogs?.Restore(checkpoint.Dialogs);
        Game.Sounds?.Restore(checkpoint.Sounds);
        requests.Clear();
        // Takes down scripts, entities, collision and liquids before any scene state is applied.
        Empty();
        // The scenes the run had used, each given the state it had when the part was marked.
        foreach (LevelScene scene in scenes.Values)
        {
            // The ignored ids go only to the scene being restarted in; scenes absent from the
            // checkpoint go back to never-built.
            Apply(scene, checkpoint.Scenes.GetValueOrDefault(scene.Key),
                scene == target ? checkpoint.Ignored : null);
        }
        // Rebuilds the target's runtime if Apply cleared it.
        Prepare(target);
        // No locators and no player spawning, because Respawn places the avatars from the
        // checkpoint's own spawn points.
        Enter(target, new SpawnPoint(target.Key, [], false), replay: false);
        Respawn(checkpoint);
        // Replay waits until the avatars exist, and Level.Load comes after it.
        ReplayEntry(target);
        Level.Load(checkpoint.Level);
        (Game.DefaultAvatarSection, Game.UnequipWeaponsSection) = checkpoint.Sections;
        Game.PlayerDiedInLevel = true;
        // Reported to the caller like an ordinary scene change, from the scene that was current
        // before.
        requests.Enqueue(new SceneChangedRequest(was, target.Key, Kept: false));
        return true;
    }

    /// <summary>Resume a saved part: build what the saved scenes hold, without the scenes that were never visited.</summary>
    /// <param name="apply">False rebuilds the data without touching the world, for previewing a save.</param>
    public bool Resume(SavedCheckpoint saved, bool apply = true)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Every saved scene, and the saved current scene, must exist in this level, or the save is
        // refused.
        if (!saved.Scenes.Keys.All(scenes.ContainsKey) || !scenes.ContainsKey(saved.Scene))
        {
            return false; // the save came from another level, or the level has changed since
        }
        // Only the scenes the save reached, the rest never being built.
        List<LevelScene> prepared = saved.Scenes
            .Where(s => s.Value.Scripts is not null && scenes[s.Key].Scripts is null)
            .Select(s => scenes[s.Key]).ToList();
        foreach (LevelScene scene in prepared)
        {
            Prepare(scene);
        }
        LevelCheckpoint? restored = saved.Resolve(key => scenes[key].Scripts!, Services.Assets, Game);
        if (restored is null)
        {
            // On failure only the runtimes made just above are taken away again, so scenes
            // prepared earlier are untouched.
            foreach (LevelScene scene in prepared)
            {
                scene.Scripts = null;
                scene.NavMesh = null;
            }
            return false;
        }
        // When the restart refuses, the checkpoint held before the resume is put back.
        LevelCheckpoint? previous = Checkpoint;
        Checkpoint = restored;
        if (apply && !RestartAtCheckpoint())
        {
            Checkpoint = previous;
            return false;
        }
        if (apply)
        {
            // RestartAtCheckpoint marks a player death; resuming a save is not one, so the flag is
            // cleared again.
            Game.PlayerDiedInLevel = false;
        }
        return true;
    }

    /// <summary>Take the level down — scripts, characters, the lot.</summary>
    private void Empty()
    {
        Current?.Scripts?.Leave();
        // Magick effects are ended first, over a copied list, before the entities are stored and
        // discarded.
        foreach (IMagickEffect effect in World.Entities.Entities.OfType<IMagickEffect>().ToList())
        {
            effect.End();
        }
        (IReadOnlyList<Entity> kept, _) = World.Entities.Store(false);
        IEnumerable<Entity> rest = scenes.Values.SelectMany(s => s.Kept);
        // Besides the stored, kept and waiting entities, player avatars in no manager are
        // discarded too.
        foreach (Entity left in rest.Concat(kept).Concat(waitingAvatars).Concat(World.Session?.Players
            .Select(p => p.Avatar).OfType<Entity>().Where(a => a.Manager is null) ?? []).Distinct().ToList())
        {
            World.Entities.Discard(left);
        }
        waitingAvatars.Clear();
        foreach (LevelScene scene in scenes.Values)
        {
            scene.Kept.Clear();
        }
        foreach (StaticMesh mesh in collision)
        {
            World.Physics.RemoveLevelMesh(mesh);
        }
        collision = [];
        World.Liquids.Clear();
        if (Current?.Scripts is { } leaving)
        {
            LevelCollision.UnloadParts(leaving.Places);
        }
        Current = null;
    }

    /// <summary>Give a scene the part's state, so the rules and the entities of the moment are those it had.</summary>
    private static void Apply(LevelScene scene, SceneCheckpoint? state, IReadOnlyCollection<int>? ignored)
    {
        scene.Pending.Clear();
        scene.Replay.Clear();
        // Liquids are reset for every scene, whether or not the checkpoint holds it, covering the
        // scene's own and those of its animated parts.
        IReadOnlyList<Liquid> owned = scene.Liquids;
        foreach (Liquid liquid in owned.Concat(scene.Scripts?.Places.AllParts
            .SelectMany(p => p.Liquids) ?? []))
        {
            liquid.Reset();
        }
        ScriptScene.Snapshot? script = state?.Scripts;
        // With no snapshot, or no runtime to load it into, the scene goes back to never-built, and
        // its next entry counts as the first.
        if (script is null || scene.Scripts is null)
        {
            scene.Scripts = null;
            scene.NavMesh = null;
            scene.IsFirstEntry = true;
            return;
        }
        scene.IsFirstEntry = state!.FirstEntry;
        scene.Pending.AddRange(state.Entities);
        // Load returns the actions to replay; they wait in Replay until ReplayEntry runs after the
        // scene is entered.
        scene.Replay.AddRange(scene.Scripts.Load(script, ignored));
    }

    private void Respawn(LevelCheckpoint checkpoint)
    {
        IReadOnlyList<Player> players = World.Session?.Players ?? [];
        foreach (Player player in players)
        {
            // Every player gets the saved magicks, including those skipped below.
            player.UnlockedMagicks = checkpoint.UnlockedMagicks;
            if (!player.Playing || player.Avatar is not { } avatar || checkpoint.SpawnPoints.Count == 0)
            {
                continue; // switched off, never played, or never had an avatar
            }
            // A player whose id has no spawn point of its own uses the first one: with two points,
            // player 3 spawns at index 0.
            Matrix4x4 at = checkpoint.SpawnPoints[player.Id < checkpoint.SpawnPoints.Count ? player.Id : 0];
            // Looks 5 units down from the mark for floor.
            Vector3 ground = World.Physics.CastSegment(at.Translation, at.Translation - Vector3.UnitY * 5f)
                ?.Position ?? Vector3.Zero; // the floor, or the origin when the mark has none
            // Lifts the body by its radius plus half its length, so with radius 0.5 and length 1
            // its centre sits 1 unit above the floor.
            Character body = avatar.Successor(ground + Vector3.UnitY * (avatar.Template.Radius + avatar.Template.Length / 2f),
                players.Count(p => p.Playing));
            // When the manager won't take the new body it is discarded and the player keeps the
            // avatar they had.
            try
            {
                World.Entities.Add(body);
            }
            catch (InvalidOperationException)
            {
                World.Entities.Discard(body);
                continue;
            }
            body.Body.Face(ScriptPlaces.Forward(at));
            player.Avatar = body;
        }
    }

    private void Change()
    {
        // Returns with pending left in place when nothing is pending or physics is stepping.
        if (pending is not ({ } to, { } transition, var time, var keep, var entered) || World.Physics.IsStepping)
        {
            return;
        }
        pending = null;
        // Where it came from, or nowhere on the first scene of the level — which has nothing to leave behind
        LevelScene? from = Current;
        LevelScene target = scenes[to.Scene];
        // Prepared before the old scene is left, so the target's model and runtime exist when
        // Enter needs them.
        Prepare(target);
        if (from is not null)
        {
            Leave(from, keep);
        }
        // The tutorial forgets between scenes, after the old scene is left and before the new one
        // is entered.
        Game.Tutorial.Forget();
        Enter(target, to);
        requests.Enqueue(new SceneChangedRequest(from?.Key ?? 0, target.Key, keep));
        // The callback runs once the scene is entered and players placed; Prepare has set Scripts
        // by then.
        entered?.Invoke(target.Scripts!);
        bool blending = transition != ScriptTransition.None && time >= float.Epsilon;
        // The fade-in runs only if there was a fade-out, for the same length of time.
        Level.Stage.Transition = blending ? new SceneTransition(transition, time, Out: false) : null;
        transitionInLeft = blending ? time : 0f;
    }

    /// <summary>Fire anything that has dropped below the level's kill plane.</summary>
    private void FallOut()
    {
        // Takes the plane from the current scene's settings, or the default when it sets none.
        float plane = Current?.Definition.Settings?.KillPlanePosition ?? SceneSettings.Default.KillPlanePosition;
        IReadOnlyList<Entity> entities = World.Entities.Entities;
        for (int i = 0; i < entities.Count; i++)
        {
            Entity entity = entities[i];
            if (entity.Position.Y < plane)
            {
                // Characters are terminated, and any other entity goes through KillAction.Kill.
                if (entity is Character avatar)
                {
                    avatar.Terminate();
                }
                else
                {
                    KillAction.Kill(entity);
                }
            }
        }
    }

    /// <summary>For a "unequip weapons" section: nothing gets a weapon of their own back while one is in force.</summary>
    private void KeepUnarmed()
    {
        // Runs every tick while the section is active, so a weapon picked up during it is taken
        // away again.
        if (!Game.UnequipWeaponsSection)
        {
            return;
        }
        // Disarms every avatar whose weapon slot doesn't hold the item with id "weapon_unarmed",
        // including an avatar with nothing in that slot.
        BeginUnequipWeaponsSectionAction.Disarm(Services.Assets, (World.Session?.Players ?? [])
            .Select(p => p.Avatar).OfType<Character>()
            .Where(a => a.ItemIn(EquipSlot.Weapon)?.Template.Id.Equals(Path.GetFileName("data/items/wizard/weapon_unarmed"), StringComparison.OrdinalIgnoreCase) != true));
    }

    /// <summary>Give a level liquid the id its level part is known by, so a script's Start/Stop lights it.</summary>
    private static Liquid? Keyed(Liquid? liquid, int index)
    {
        if (liquid is not null)
        {
            // Part index -1 marks a liquid of the scene itself; the index is its place in the
            // model's liquid list.
            liquid.Key = LevelLiquids.Key(-1, index);
        }
        return liquid;
    }

    /// <summary>Load a scene's geometry and make the script runtime, without starting anything.</summary>
    private void Prepare(LevelScene scene)
    {
        string? file = scene.Definition.Model;
        // The model is read once and kept even when the runtime is later rebuilt; a null or empty
        // model name gives none.
        scene.Model ??= file is { Length: > 0 } ? content.Model(file) : null;
        if (scene.Scripts is not null)
        {
            // An existing runtime is reused, so a scene prepared twice keeps its state.
            return;
        }
        scene.Scripts = new ScriptScene(scene.Definition, Level, registry, World,
            Services.Looped, Services.Seed, new ScriptPlaces(scene.Model), Game, Services.Assets);
        scene.NavMesh = SceneSetup.Navigation(scene.Model, scene.Scripts.Places);
        scene.Liquids = scene.Model is null ? [] :
            scene.Model.Liquids.Select(LiquidSheets.From).Select(Keyed).OfType<Liquid>().ToList();
        if (scene.Model is { } model)
        {
            // Each part's liquids are rekeyed with the part's index in LevelParts order and their
            // previous key; a part not found in that order gets -1.
            IReadOnlyList<AnimatedLevelPartContent> parts = LevelParts.Order(model.AnimatedParts);
            foreach (ScenePart part in scene.Scripts.Places.AllParts)
            {
                int index = parts.ToList().FindIndex(p => ReferenceEquals(p, part.Content));
                foreach (Liquid liquid in part.Liquids)
                {
                    liquid.Key = index < 0 ? -1 : LevelLiquids.Key(index, liquid.Key);
                }
            }
        }
        if (scene.NavMesh is { } navigation)
        {
            IReadOnlyList<Liquid> lakes = scene.Liquids;
            // Navigation treats a segment as crossing ice when it meets any of the scene's own
            // liquids; part liquids aren't consulted.
            navigation.IceAlong = (from, to) =>
            {
                foreach (Liquid lake in lakes)
                {
                    if (lake.Meets(from, to, skipLiquid: true, false, out _, out _))
                    {
                        return true;
                    }
                }
                return false;
            };
        }
    }

    /// <summary>Take a scene down, handing the avatars on to go with it.</summary>
    private void Leave(LevelScene scene, bool keep)
    {
        // Scripts leave first, and their animated parts are unloaded while the runtime is still
        // reachable.
        scene.Scripts?.Leave();
        if (scene.Scripts is { } script)
        {
            LevelCollision.UnloadParts(script.Places);
        }
        (IReadOnlyList<Entity> avatars, IReadOnlyList<Entity> rest) = World.Entities.Store(keep);
        waitingAvatars.AddRange(avatars);
        scene.Kept.AddRange(rest);
        foreach (StaticMesh mesh in collision)
        {
            World.Physics.RemoveLevelMesh(mesh);
        }
        collision = [];
        World.Liquids.Clear();
        // Cleared so nothing pathfinds on the left scene's navigation mesh until Enter sets the
        // new one.
        World.Entities.NavMesh = null;
        World.Entities.Bestiary = null;
    }

    /// <summary>Put a scene in charge: its geometry collides and its lives under its rules.</summary>
    private void Enter(LevelScene scene, SpawnPoint point, bool replay = true)
    {
        Current = scene;
        // The scene's static geometry comes first, then liquids and animated parts are added to
        // the same list so Leave can remove them all.
        collision = scene.Model is null ? [] : LevelCollision.Load(World.Physics, scene.Model);
        // Moving the parts to their start state first means their surfaces are in place when
        // loaded as meshes.
        scene.Scripts!.Places.UpdateParts(0f); // so a door coming open carries its surfaces into the mesh
        collision = [.. collision, .. scene.Liquids.Select(l => LevelCollision.AddLiquid(World.Physics, l))
                                                  .OfType<StaticMesh>(), .. LevelCollision.LoadParts(World.Physics, scene.Scripts.Places)];
        World.Liquids.Clear();
        // World liquids are replaced with the scene's own plus those of its parts.
        World.Liquids.AddRange([.. scene.Liquids,
                                .. scene.Scripts.Places.AllParts.SelectMany(p => p.Liquids)]);
        World.Entities.Bestiary = Services.Bestiary;
        World.Entities.NavMesh = scene.NavMesh;
        // Props are placed only on first entry, never on re-entry or after a checkpoint that marks
        // the scene as entered.
        if (scene.IsFirstEntry)
        {
            scene.IsFirstEntry = false;
            // Once per scene, when it is first played — not each time it is re-entered.
            SceneSetup.PlaceProps(World, scene.Model, Services.Assets);
        }
        // Brought in rather than remade: the creatures of the scene coming back.
        foreach (Entity kept in scene.Kept)
        {
            World.Entities.Restore(kept);
        }
        scene.Kept.Clear();
        // Loaded from a checkpoint.
        foreach (EntityState created in scene.Pending)
        {
            // Entities from a checkpoint are only added while the world holds fewer than 508; the
            // rest are dropped when Pending is cleared.
            if (World.Entities.Entities.Count < 508)
            {
                World.Entities.Add(created.Make(World));
            }
        }
        scene.Pending.Clear();
        // Scripts enter before players are placed, and replayed actions run after both.
        scene.Scripts.Enter();
        PlacePlayers(point, scene.Scripts);
        // Last, so a moment the scripts set up is in force already.
        if (replay)
        {
            ReplayEntry(scene);
        }
    }

    /// <summary>The actions a checkpoint was left with, replayed now the scene is back the way it was.</summary>
    private static void ReplayEntry(LevelScene scene)
    {
        // Each stored action runs once, and the list is cleared so a later entry doesn't repeat
        // them.
        foreach (ScriptAction action in scene.Replay)
        {
            action.Replay();
        }
        scene.Replay.Clear();
    }

    private void PlacePlayers(SpawnPoint point, ScriptScene scene)
    {
        // The waiting list is copied and emptied, so what PlacePlayers doesn't take is left in the
        // copy for the loop below.
        List<Entity> waits = [.. waitingAvatars];
        waitingAvatars.Clear();
        foreach (Player player in World.Session?.Players ?? [])
        {
            (Vector3 position, Vector3 facing) = Spot(point, scene.Places, player.Id);
            // Players with no avatar, or one whose physics body was removed, are skipped.
            if (player.Avatar is not { Body.Body.IsRemoved: false } avatar)
            {
                continue;
            }
            // Remove reports whether this avatar was stored when the last scene was left.
            bool kept = waits.Remove(avatar);
            // A dead avatar is neither placed nor restored, having already been taken out of the
            // copy.
            if (avatar.IsDead)
            {
                continue;
            }
            // Without spawning, a stored avatar comes back where it stood.
            if (!point.SpawnPlayers)
            {
                if (kept)
                {
                    World.Entities.Restore(avatar);
                }
                continue;
            }
            Vector3 from = position + Vector3.UnitY;
            // Looks for floor from one unit above the spot down to 10 units below; with no hit the
            // avatar stands at the spot itself.
            SegmentHit? ground = World.Physics.CastSegment(from, from - Vector3.UnitY * 10f);
            CharacterBody body = avatar.Body;
            body.Body.Position = ground is { } hit ? hit.Position - Vector3.UnitY * body.HeightOffset : position;
            if (kept)
            {
                World.Entities.Restore(avatar);
            }
            else if (avatar.Manager is null)
            {
                World.Entities.Add(avatar);
            }
            body.Body.Velocity = body.Movement = Vector3.Zero;
            body.Face(facing);
            avatar.PlayEvents(null);
        }
        // Avatars a scene never names keep the place they had.
        foreach (Entity left in waits.Where(a => !a.IsDead && a is not Character { Body.Body.IsRemoved: true }))
        {
            World.Entities.Restore(left);
        }
        if (point.SpawnPlayers)
        {
            // The camera centres on the mean of the spots for player ids 0 to 3, whether or not
            // those players exist.
            Vector3 centre = Enumerable.Range(0, 4).Aggregate(Vector3.Zero, (sum, i) => sum + Spot(point, scene.Places, i).Position) / 4f;
            Level.Stage.Camera = Level.Stage.Camera.Release(0f, true, true)
                .At(new Microsoft.Xna.Framework.Vector3(centre.X, centre.Y, centre.Z));
        }
    }

    private static (Vector3 Position, Vector3 Facing) Spot(SpawnPoint point, ScriptPlaces places, int player)
    {
        // Starts at the player's own locator, or the last one when there are fewer, and walks back
        // to the first that resolves; with no locators the loop doesn't run.
        for (int i = Math.Min(player, point.Locators.Count - 1); i >= 0; i--)
        {
            if (places.LocatorTransform(point.Locators[i]) is { } found)
            {
                // Steps 2 units along X for each locator stepped back: player 3 using locator 1
                // stands 4 units aside, and 1 unit up.
                return (found.Translation + Vector3.UnitX * (2 * (player - i)) + Vector3.UnitY, ScriptPlaces.Forward(found));
            }
        }
        // With no locator found, player 0 stands at x 2 and player 1 at x 4, facing -Z.
        return (Vector3.UnitX * (2 * (player + 1)) + Vector3.UnitY, -Vector3.UnitZ);
    }
}
