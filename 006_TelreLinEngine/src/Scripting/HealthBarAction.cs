namespace TelreLin.Engine.Scripting;

/// <summary>
/// Sets the level's scripted health bar up (<c>&lt;healthBar type="timerDecreasing" duration="60" onEnd="..."/&gt;</c>):
/// what it counts, how it looks, and the trigger it fires once done. It shows once
/// <see cref="ActivateHealthBarAction"/> activates it.
/// </summary>
public sealed class HealthBarAction : ScriptAction
{
    /// <summary>What the bar counts.</summary>
    public GenericHealthBarTypes Type { get; set; }

    /// <summary>How the bar is drawn.</summary>
    public GenericHealthBarGraphics Graphics { get; set; }

    /// <summary>A timer's length, in seconds.</summary>
    public float Duration { get; set; }

    /// <summary>A counter's target.</summary>
    public float Count { get; set; }

    /// <summary>Seconds a timer waits before it starts running.</summary>
    public float InitialDelay { get; set; }

    /// <summary>The share of the bar shown before it first moves.</summary>
    public float Shown { get; set; } = 1f;

    /// <summary>The trigger fired once the bar is done; empty for none.</summary>
    public string OnEnd { get; set; } = "";

    /// <summary>The name shown over the bar, as a message-table key; empty for none.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Whether the name is shown.</summary>
    public bool ShowsName { get; set; }

    /// <summary>Whether the bar is scaled with the screen.</summary>
    public bool IsScaled { get; set; }

    /// <summary>Whether the bar is red.</summary>
    public bool IsRed { get; set; }

    /// <summary>Whether the bar carries an animated sprite.</summary>
    public bool HasAnimatedSprite { get; set; }

    /// <summary>How high the sprite stands over the bar.</summary>
    public float SpriteOffsetY { get; set; } = 16f;

    /// <summary>Seconds the bar fades over.</summary>
    public float FadeTime { get; set; }

    /// <summary>The strength of the bar's colour.</summary>
    public float Power { get; set; } = 1.1f;

    /// <summary>The bar's opacity; zero for fully opaque.</summary>
    public float Alpha { get; set; }

    /// <summary>Replaying sets the bar up again, so a restored scene has it back.</summary>
    public override void Replay() => Execute();

    /// <summary>Empty names become zero, meaning no trigger and no name.</summary>
    protected override void Execute() => Scene.Game.HealthBar.Setup(Type, Graphics, Duration, Count, InitialDelay, Shown,
        OnEnd.Length > 0 ? Hash(OnEnd) : 0,
        new HealthBarLook(DisplayName.Length > 0 ? Hash(DisplayName) : 0, ShowsName, IsScaled, IsRed, HasAnimatedSprite,
            SpriteOffsetY, FadeTime, Power, Alpha));
}
