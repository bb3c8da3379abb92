using TelreLin.Content.Particles;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A light's switch state and the transition that leads to it.
/// </summary>
public sealed record LightSwitch(bool On, LightTransitionType Effect, float Time);

/// <summary>
/// The scene's light switch overrides.
/// </summary>
/// <remarks>
/// A light the scripts never switch stays as the scene placed it.
/// </remarks>
public sealed class SceneLights
{
    /// <summary>
    /// Only switched lights have entries; IsOn treats a missing key as on.
    /// </summary>
    private readonly Dictionary<int, LightSwitch> switched = new();

    /// <summary>The current overrides, by <c>Hash(light Id)</c>.</summary>
    public IReadOnlyDictionary<int, LightSwitch> Switched => switched;

    /// <summary>Whether the light is on right now.</summary>
    public bool IsOn(int key) => switched.GetValueOrDefault(key)?.On ?? true;

    /// <summary>
    /// A later switch of the same key replaces the earlier one. Null is rejected before storing, so
    /// no entry is null.
    /// </summary>
    public void Switch(int key, LightSwitch to) => switched[key] = to
        ?? throw new ArgumentNullException(nameof(to));

    /// <summary>Puts every light back where the level placed it.</summary>
    public void Reset() => switched.Clear();
}

/// <summary>
/// Turns scene lights off or on, by name.
/// </summary>
/// <param name="on"><c>true</c> to turn the lights on; otherwise off.</param>
public abstract class LightAction(bool on) : ScriptAction
{
    private readonly bool on = on;
    private int[] lights = [];

    /// <summary>
    /// The light to switch, by name. Several are comma-separated.
    /// </summary>
    public string Id { get; set; } = "";
    public LightTransitionType Effect { get; set; }
    public float Time { get; set; }

    /// <summary>
    /// Names are split and hashed once here. Entries are trimmed, so "a, b" yields "a" and "b".
    /// Until this runs, lights is empty and switching does nothing; later edits to Id are ignored.
    /// </summary>
    public override void Initialize() =>
        lights = Id.Split(',', StringSplitOptions.TrimEntries)
            .Select(ScriptAction.Hash).ToArray();

    /// <summary>
    /// Re-establishes the switch on a replay, without the transition.
    /// </summary>
    public override void Replay() => Switch(new LightSwitch(on, LightTransitionType.None, 0f));

    /// <summary>
    /// Only this first run uses the configured transition; Replay switches with none.
    /// </summary>
    protected override void Execute() => Switch(new LightSwitch(on, Effect, Time));

    private void Switch(LightSwitch to)
    {
        foreach (int id in lights)
            Scene.Lights.Switch(id, to);
    }
}

/// <summary>Turns scene lights off.</summary>
public sealed class DisableLightAction : LightAction
{
    public DisableLightAction() : base(on: false) { }
}

/// <summary>Turns scene lights on.</summary>
public sealed class EnableLightAction : LightAction
{
    public EnableLightAction() : base(on: true) { }
}
