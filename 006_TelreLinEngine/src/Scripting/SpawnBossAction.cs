using System.IO;
using TelreLin.Content;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>The "spawnBoss" widget: places the boss at the named area through
/// <see cref="ScriptPlaces.Placement"/> — a <see cref="PropBoss"/> over the "data/physicsentities/"
/// template when marked <see cref="Prop"/>, a <see cref="TemplateBoss"/> when marked
/// <see cref="Generic"/>, otherwise the script assets' boss — and joins it to the fight.</summary>
public sealed class SpawnBossAction : ScriptAction
{
    private IFightBoss? boss;

    public string Id { get; set; } = "";
    public string Boss { get; set; } = "";
    /// <summary>The boss is a prop from "data/physicsentities/".</summary>
    public bool Prop { get; set; }
    /// <summary>The boss is a character template from "data/characters/", spawned as a
    /// <see cref="TemplateBoss"/>; a prop beats a template.</summary>
    public bool Generic { get; set; }
    public string Template { get; set; } = "";
    public string Area { get; set; } = "";
    /// <summary>The health bar's width.</summary>
    public float HealthBarWidth { get; set; } = 0.8f;
    /// <summary>Join the fight without activating it.</summary>
    public bool Delayed { get; set; }
    public int MeshId { get; set; } = -1;
    public float FreezeTime { get; set; }
    public float HealthAppearDelay { get; set; }
    public string OnDeath { get; set; } = "";
    public string OnDamage { get; set; } = "";

    /// <summary>
    /// Replaying joins the same boss object again; the fight registers it only once.
    /// </summary>
    public override void Replay() => Execute();

    public override void Initialize()
    {
        // An empty Id keys the boss 0.
        int id = Id.Length > 0 ? Hash(Id) : 0;
        if (Prop)
        {
            var assets = Scene.Assets;
            // Without script assets no prop boss is made, so Execute only sets up the bar.
            if (assets is null) return;
            // A missing prop template fails at initialisation, not when the boss joins.
            var template = assets.Prop("data/physicsentities/" + Boss)
                ?? throw new InvalidDataException($"<spawnBoss boss=\"{Boss}\">: no such prop");
            // Empty trigger names become 0, which PropBoss takes to mean "no trigger".
            boss = new PropBoss(template, id, OnDeath.Length > 0 ? Hash(OnDeath) : 0, OnDamage.Length > 0 ? Hash(OnDamage) : 0);
        }
        else
            boss = Generic ? new TemplateBoss("data/characters/" + Boss, id) : Scene.Assets?.Boss(Boss);
    }

    protected override void Execute() => Join(Scene, boss, Area, Delayed, FreezeTime, HealthBarWidth);

    /// <summary>Join a fight — the one path every boss kind shares. The bar setup runs once;
    /// a join without a boss does nothing more, and an undelayed join starts the fight.</summary>
    internal static void Join(ScriptScene scene, IFightBoss? boss, string area, bool delayed, float freezeTime, float healthBarWidth)
    {
        var fight = scene.Game.BossFight;
        // Reset never clears IsSetup, so the first join's delay and bar width stay for the life of
        // the fight object.
        if (!fight.IsSetup) fight.Setup(freezeTime, healthBarWidth);
        if (boss is null) return;

        // The area name is looked up by its lowercase legacy hash.
        fight.Join(scene, boss, scene.Places.Placement(LegacyHash(area), scene.Random));
        // Join always stops the fight, so a delayed join also pauses a running fight until the
        // next Start.
        if (!delayed) fight.Start();
    }

    private static int LegacyHash(string name) => LegacyStringHash.Lower(name);
}

/// <summary>The generic boss spawn: the boss is spawned as a plain character from its
/// "data/characters/" template and joined to the fight as a <see cref="CharacterBoss"/>.</summary>
public sealed class SpawnGenericBossAction : SpawnAction
{
    /// <summary>The bar delay.</summary>
    public float FreezeTime { get; set; }
    /// <summary>The health bar's width.</summary>
    public float HealthBarWidth { get; set; } = 0.8f;
    public float HealthAppearDelay { get; set; }
    public bool Delayed { get; set; }
    /// <summary>
    /// Replay does nothing here, so a replayed script does not spawn this boss a second time.
    /// </summary>
    public override void Replay() { }
    protected override object? SaveTag() => null;
    protected override void LoadTag(object? tag) { }

    protected override void Execute()
    {
        var entities = Scene.World.Entities;
        if (!Scene.IsHost || entities.Entities.Count >= EntityManager.Capacity) return;
        (CharacterTemplate, CharacterAnimations)? pair = entities.Bestiary?.Find("data/characters/" + Type);
        if (pair is not var (template, animations)) return;

        // CharacterBoss.Enter ignores the place Join computes; the character stays where Make put
        // it.
        var character = Make(template, animations);
        SpawnBossAction.Join(Scene, new CharacterBoss(character), Area, Delayed, FreezeTime, HealthBarWidth);
    }
}

/// <summary>The boss fight stubs: activate the fight, end it (bosses dropped, health bar
/// gone), and pass messages to the bosses.</summary>
public sealed class ActivateBossAction : ScriptAction
{
    public override void Replay() => Execute();
    protected override void Execute() => Scene.Game.BossFight.Start();
}

public sealed class EndBossFightAction : ScriptAction
{
    public override void Replay() => Execute();
    /// <summary>
    /// Bosses are dropped, but the bar settings from the first setup stay.
    /// </summary>
    protected override void Execute() => Scene.Game.BossFight.Reset(Scene.Game);
}

public sealed class BossMessageAction : ScriptAction
{
    public BossMessages Message { get; set; }

    public override void Replay() => Execute();
    protected override void Execute() => Scene.Game.BossFight.Message(Message);
}
