using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>Script-driven boss fights: bosses join here, and once the fight runs the health bar
/// follows the remaining share of hit points of the joined bosses.</summary>
public sealed class ScriptBossFight : IScriptBoss
{
    private readonly List<IFightBoss> bosses = [];
    private bool running;

    /// <summary>The joined bosses, in join order (dead ones stay counted).</summary>
    public IReadOnlyList<IFightBoss> Bosses => bosses;
    /// <summary>Setup ran.</summary>
    public bool IsSetup { get; private set; }
    public float FreezeTime { get; private set; }
    public float HealthBarWidth { get; private set; } = 0.8f;
    /// <summary>Started with bosses joined.</summary>
    public bool IsRunning => bosses.Count > 0 && running;
    /// <summary>Every joined boss dead.</summary>
    public bool Dead { get; private set; }
    /// <summary>The bar: the remaining life of the bosses as a share of their maxima.</summary>
    public float NormalizedHealth { get; private set; }

    /// <summary>Keep the fight's bar delay and width.</summary>
    public void Setup(float freezeTime, float healthBarWidth)
    {
        FreezeTime = freezeTime;
        HealthBarWidth = healthBarWidth;
        IsSetup = true;
    }

    /// <summary>Join a boss: enter it at <paramref name="at"/> and register it once; the fight
    /// stops until the next start.</summary>
    public void Join(ScriptScene scene, IFightBoss boss, Matrix4x4 at)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(boss);

        boss.Enter(scene, at);
        // Re-joining the same boss object does not add its hit points to the share twice.
        if (!bosses.Contains(boss)) bosses.Add(boss);
        scene.Game.Boss = this;
        Dead = false;
        // Every join stops the fight, so the bar shows a stopped fight until Start is called.
        running = false;
        NormalizedHealth = Share();
    }

    /// <summary>Show the health bar and track the bosses.</summary>
    public void Start()
    {
        running = true;
    }

    /// <summary>End the fight: bosses dropped, bar gone. The fight object stays — a later join
    /// tracks again.</summary>
    public void Reset(ScriptGame game)
    {
        ArgumentNullException.ThrowIfNull(game);

        bosses.Clear();
        // Only clears the game's boss if it still points at this fight.
        if (game.Boss == this) game.Boss = null;
        NormalizedHealth = 0;
        Dead = false;
        running = false;
    }

    /// <summary>Pass a message to every boss.</summary>
    public void Message(BossMessages message)
    {
        foreach (IFightBoss boss in bosses) boss.Message(message);
    }

    /// <summary>Refresh the health share. A stopped fight keeps a sliver instead of zero.</summary>
    internal void Update()
    {
        if (!IsRunning)
        {
            // While stopped, Dead is not refreshed and keeps its last value.
            NormalizedHealth = 0.0001f;
            return;
        }
        // All() would be true for an empty list, but IsRunning needs at least one boss, so this
        // never runs without bosses.
        Dead = bosses.All(b => b.IsDead);
        NormalizedHealth = Share();
    }

    private float Share()
    {
        // Dead bosses still add their maximum. For example, 30/100 and -5/50 give (30 + 0) / 150 =
        // 0.2.
        float maximum = bosses.Sum(b => b.MaxHitPoints);
        // If nothing has a maximum yet, for example no template spawned, the share is 0 rather
        // than a division by zero.
        if (maximum <= 0) return 0;
        return Math.Clamp(bosses.Sum(b => MathF.Max(b.HitPoints, 0)) / maximum, 0, 1);
    }
}

/// <summary>The prop boss: a prop template placed at the join's place and marked as the boss,
/// with its death and damage triggers wired.</summary>
public sealed class PropBoss : IFightBoss
{
    private readonly TelreLin.Gameplay.Props.PropTemplate template;
    private readonly int uniqueId;
    private readonly int onDeath, onDamage;

    public PropBoss(TelreLin.Gameplay.Props.PropTemplate template, int uniqueId, int onDeath, int onDamage)
    {
        this.template = template;
        this.uniqueId = uniqueId;
        this.onDeath = onDeath;
        this.onDamage = onDamage;
    }

    /// <summary>The spawned prop, once entered.</summary>
    public TelreLin.Gameplay.Props.PhysicsProp? Prop { get; private set; }

    public float HitPoints => Prop?.HitPoints ?? 0;
    /// <summary>
    /// The maximum comes from the template, so before the prop is placed it counts as 0 of its full
    /// health.
    /// </summary>
    public float MaxHitPoints => template.MaxHitPoints;
    public bool IsDead => Prop is not { IsDead: false };

    public void Enter(ScriptScene scene, Matrix4x4 at)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // A living prop is never placed twice, and no prop is placed while physics is stepping.
        if (Prop is { IsDead: false, Manager: not null } || scene.World.Physics.IsStepping) return;
        Prop = ScriptProps.Place(scene.World, template, at);

        Prop.UniqueId = uniqueId;
        Prop.IsBoss = true;
        if (onDamage != 0) Prop.OnDamageTrigger = onDamage;
        if (onDeath != 0)
        {
            Prop.OnDeathTrigger = onDeath;
            Prop.OnDamageTrigger = onDamage;
        }
    }

    /// <summary>Prop bosses take no script messages.</summary>
    public void Message(BossMessages message) { }
}

/// <summary>A generic boss: an already spawned plain character wired as the boss.</summary>
public sealed class CharacterBoss : IFightBoss
{
    public CharacterBoss(Character character)
    {
        Character = character ?? throw new ArgumentNullException(nameof(character));
    }

    /// <summary>The spawned boss character.</summary>
    public Character Character { get; }

    public float HitPoints => Character.HitPoints;
    public float MaxHitPoints => Character.MaxHitPoints;
    public bool IsDead => Character.IsDead;

    /// <summary>
    /// The character was spawned before joining, so the place is not used.
    /// </summary>
    public void Enter(ScriptScene scene, Matrix4x4 at) { }

    /// <summary>Plain characters take no script messages.</summary>
    public void Message(BossMessages message) { }
}
