using System.Globalization;
using System.IO;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>The running inside of a scene: a state machine that wants to be entered.</summary>
public sealed class ScriptScene
{
    public ScriptScene(
        SceneDefinition scene,
        ScriptLevel level,
        ScriptRegistry registry,
        GameWorld world,
        bool looped = false,
        int seed = 0,
        ScriptPlaces? places = null,
        ScriptGame? game = null,
        IScriptAssets? assets = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(world);

        Definition = scene;
        Level = level;
        World = world;
        // The same seed always gives the same sequence of random choices.
        Random = new Random(seed);
        Game = game ?? new ScriptGame();
        Looped = looped;
        Assets = assets;

        foreach (var definition in scene.Triggers)
        {
            // Each block becomes one array of conditions. Only XML element nodes become
            // conditions, so comments and whitespace nodes inside a block are dropped.
            var conditions = definition.Conditions
                .Select(block => block
                    .Where(n => n.Type == System.Xml.XmlNodeType.Element)
                    .Select(registry.MakeCondition)
                    .ToArray())
                .ToArray();
            Add(new ScriptTrigger(
                this, definition.Key, definition.Id, definition.AutoRun,
                definition.Repeat, conditions, Variants(definition.Actions, registry, looped)));
        }

        foreach (var definition in scene.Interactables)
        {
            Add(new ScriptInteractable(
                this, definition.Key, definition.Locator, definition.Enabled,
                Variants(definition.Actions, registry, looped)));
        }

        // Places and Effects are set only after every trigger is built, so trigger and
        // interactable constructors see Places as null. Actions are initialized below, once both
        // exist.
        Places = places ?? new ScriptPlaces(null);
        Effects = new SceneEffects(Places);

        // An action shared between variants is initialized only once.
        foreach (var action in triggers.Values
            .SelectMany(t => t.Variants).SelectMany(v => v).Distinct())
        {
            action.Initialize();
        }
    }

    public SceneLights Lights { get; } = new();

    public ScriptStage Stage => Level.Stage;

    internal void LockInputToCamera(bool locked)
    {
        if (locked) Stage.LimitInput(Stage);
        else Stage.UnlimitInput(Stage);
    }

    public void BeginCutscene(int onSkip, bool skipBarMove, bool killDialogs)
    {
        Game.InCutscene = true;
        Stage.IsUiEnabled = false;
        // This clears a skip left over from an earlier cutscene.
        Stage.IsCutsceneSkipped = false;
        Stage.CutsceneSkipTrigger = onSkip;
        Stage.CutsceneSkipsBarMove = skipBarMove;
        if (killDialogs)
            Stage.Request(new EndDialogsRequest());
        var ground = Stage.Camera.Ground;
        CutsceneCalm.Calm(World.Entities, new(ground.X, ground.Y, ground.Z));
    }

    // Frees the players and ends the dialogs again.
    public void EndCutscene(bool skipBarMove)
    {
        Game.InCutscene = false;
        Stage.IsUiEnabled = true;
        Stage.IsCutsceneSkipped = false;
        Stage.CutsceneSkipsBarMove = skipBarMove;
        Stage.Request(new EndDialogsRequest());
    }

    public bool SkipCutscene()
    {
        // A skip trigger of 0 means the cutscene cannot be skipped.
        if (!Game.InCutscene || Stage.IsCutsceneSkipped || !IsHost || Stage.CutsceneSkipTrigger == 0)
            return false;
        // A first press only reveals the hint: the cutscene does not skip for a
        // player who has not seen that they can.
        if (!Stage.ShowsSkipTip)
        {
            Stage.ShowsSkipTip = true;
            return false;
        }
        Stage.IsCutsceneSkipped = true;
        // The skip trigger is cleared before it runs, so a second press cannot run it again.
        var trigger = Stage.CutsceneSkipTrigger;
        Stage.CutsceneSkipTrigger = 0;
        ExecuteTrigger(trigger, null);
        return true;
    }

    // Idempotent, so a rejoin, or an intro that was skipped, cannot leave it doubled.
    public bool IsEntered { get; private set; }

    // The key of a player's avatar, counting players from one.
    public static int AvatarId(int player) => Hash(
        "player" + (player + 1).ToString(CultureInfo.InvariantCulture));

    public void Enter()
    {
        foreach (var t in triggers.Values) t.ResetTimers();

        // Timers reset above on every call, but events are hooked only on the first call, so a
        // second Enter does not double the handlers.
        if (IsEntered) return;
        IsEntered = true;

        World.Entities.Places = Places;
        World.Entities.Minds.TriggerRaised += OnMindTrigger;
        World.Entities.ScriptTrigger += OnEntityTrigger;
    }

    public void Leave()
    {
        if (!IsEntered) return;
        IsEntered = false;

        World.Entities.Minds.TriggerRaised -= OnMindTrigger;
        World.Entities.ScriptTrigger -= OnEntityTrigger;
        // Only clear the places while they are still this scene's.
        if (ReferenceEquals(World.Entities.Places, Places))
            World.Entities.Places = null;
    }

    void OnMindTrigger(Agent agent, int trigger)
    {
        ExecuteTrigger(trigger, agent.Owner);
    }

    void OnEntityTrigger(Entity source, int trigger)
    {
        // The sender is null when the source is not a Character.
        ExecuteTrigger(trigger, source as Character);
    }

    public SceneDefinition Definition { get; }
    public ScriptLevel Level { get; }
    public GameWorld World { get; }
    public ScriptGame Game { get; }
    public bool Looped { get; }
    public Random Random { get; }

    /// <summary>
    /// The list is sorted by hashed key, so Update and Save visit triggers in key order, not in
    /// level order.
    /// </summary>
    readonly SortedList<int, ScriptTrigger> triggers = [];
    public IEnumerable<ScriptTrigger> Triggers => triggers.Values;

    /// <summary>
    /// The places and parts of the level the triggers work with, lent in by the caller
    /// or made by the scene itself.
    /// </summary>
    public ScriptPlaces Places { get; }
    public SceneEffects Effects { get; }

    /// <summary>
    /// Where the game folder is, for the levels that load voice files themselves.
    /// </summary>
    public IScriptAssets? Assets { get; set; }

    /// <summary>
    /// Whether a trigger activated. The renderer draws the balloon, this only reports it.
    /// </summary>
    public event Action<ScriptTrigger, int, Character?>? TriggerFired;

    /// <summary>
    /// Whether this side runs triggers; on a client executing a trigger does nothing.
    /// </summary>
    public bool IsHost { get; set; } = true;

    public ScriptTrigger? Find(int key)
        => triggers.GetValueOrDefault(key);

    /// <summary>
    /// By the name a player sees, which is the string the game hashed.
    /// </summary>
    public ScriptTrigger? Find(string id) => Find(Hash(id));

    public void Update(float dt)
    {
        // Places are refilled before the triggers update, so conditions see this frame's entities.
        Places.Refill(World.Entities);
        foreach (var t in triggers.Values) t.Update(dt);
        Effects.Update(World.Physics);
        Places.UpdateParts(dt);
        Stage.Update(dt);
        Game.BossFight.Update();
        var unlocked = Game.HealthBar.Update(dt);
        // 0 means no trigger was unlocked.
        if (unlocked != 0) ExecuteTrigger(unlocked, null);
    }

    // On the host only.
    public bool ExecuteTrigger(int key, Character? sender, bool ignoreConditions = false)
    {
        if (!IsHost) return false;
        // An unknown key returns false, as a client does.
        return Find(key) is { } trigger && trigger.Execute(sender, ignoreConditions);
    }

    /// <summary>
    /// Passes the interaction on when the key belongs to an interactable.
    /// </summary>
    public void Interact(int key, Character interactor)
    {
        // An unknown key, or one that belongs to a plain trigger, is ignored.
        if (Find(key) is ScriptInteractable interactable) interactable.Interact(interactor);
    }


    /// <summary>
    /// The key the script gives a trigger or a point, and that other triggers ask for.
    /// Level.cs hashes the lower cased name as signed.
    /// </summary>
    public static int Hash(string name) => LegacyStringHash.Lower(name);

    internal void Fired(ScriptTrigger trigger, int variant, Character? sender)
        => TriggerFired?.Invoke(trigger, variant, sender);

    readonly List<ScriptAction> log = [];
    public IReadOnlyList<ScriptAction> Log => log;

    internal void Executed(ScriptAction action)
    {
        // The last run of a spawn is the one that counts.
        if (action is SpawnAction) log.Remove(action);
        // A spawn already in the log is removed first, so each spawn appears once, at the place of
        // its last run. For example, the log [s, a] followed by another run of s becomes [a, s].
        log.Add(action);
        ActionExecuted?.Invoke(action);
    }

    /// <summary>What just started.</summary>
    public event Action<ScriptAction>? ActionExecuted;

    // The states of the triggers, the log of the actions that have run and the
    // states of the scene parts.
    public Snapshot Save() => new(
        triggers.Values.ToDictionary(t => t.Key, t => t.Save()),
        [.. log],
        [.. Places.AllParts.Select(p => p.Save())]);

    // Returns what the restored log holds, leaving out the actions of ignored
    // triggers. The part states are applied after the triggers.
    public IReadOnlyList<ScriptAction> Load(Snapshot snapshot, IReadOnlyCollection<int>? ignored)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        foreach (var trigger in triggers.Values)
        {
            // Triggers missing from the snapshot keep their current state.
            if (ignored?.Contains(trigger.Key) == true) trigger.Reset();
            else if (snapshot.Triggers.TryGetValue(trigger.Key, out var state)) trigger.Load(state);
        }

        // Parts and states are paired by position, and pairing stops at the shorter list. This
        // relies on AllParts keeping the order it had when saved, and any extra parts keep their
        // state.
        foreach (var (part, state) in Places.AllParts.Zip(snapshot.Parts))
            part.Load(state);
        // A zero step applies the loaded states without advancing time.
        Places.UpdateParts(0f);

        Lights.Reset();

        // The log keeps the actions of ignored triggers; only the returned list leaves them out.
        // When ignored is null, nothing is left out.
        log.Clear();
        log.AddRange(snapshot.Log);
        return [.. snapshot.Log.Where(a => ignored?.Contains(a.Parent.Key) != true)];
    }

    void Add(ScriptTrigger trigger)
    {
        // Two different names that hash to the same key also end up here.
        if (!triggers.TryAdd(trigger.Key, trigger))
            throw new InvalidDataException(
                $"scene {Definition.Name}: two triggers or points share the key of \"{trigger.Id}\"");
    }

    /// <summary>
    /// An action without a random group always runs. One with groups runs the plain
    /// actions plus one whole group, chosen afresh every time the trigger fires.
    /// When there are none at all, one empty group is what runs, which is the same thing.
    /// </summary>
    static ScriptAction[][] Variants(ActionBlock block, ScriptRegistry registry, bool looped)
    {
        // A scene that is not looped drops actions and groups marked as looped.
        var plain = block.Regular.Where(a => looped || !a.Looped)
            .Select(a => registry.MakeAction(a.Node)).ToArray();
        var groups = block.Random.Where(g => looped || !g.Looped)
            .Select(g => g.Actions.Select(registry.MakeAction).ToArray()).ToArray();
        // Each group's actions come before the plain ones. For example, plain [a, b] with groups
        // [x] and [y, z] gives [x, a, b] and [y, z, a, b].
        return groups.Length == 0
            ? [plain]
            : groups.Select(g => g.Concat(plain).ToArray()).ToArray();
    }

    public sealed record Snapshot(
        IReadOnlyDictionary<int, ScriptTrigger.State> Triggers,
        IReadOnlyList<ScriptAction> Log,
        IReadOnlyList<ScenePart.State> Parts);
}
