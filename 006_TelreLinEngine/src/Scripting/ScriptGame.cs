using System.Text.Json.Nodes;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The default members make saving optional. An implementation that overrides nothing keeps no
/// dialog state across a save.
/// </summary>
public interface IScriptDialogs
{
    bool MessageBoxActive { get; }
    bool IsActive(int dialog);
    bool IsDone(int dialog, int interactIndex);

    object? Save() => null;
    void Restore(object? saved) { }

    // The save players keep on their own machines is plain data,
    // where <see cref="Save"/> is a machine-local opaque token.
    JsonNode? Write(object? saved) => null;
    object? Read(JsonNode? node) => null;
}

/// <summary>
/// The level audio a story script may remember across a save.
/// </summary>
public interface IScriptSounds
{
    object? Save();
    void Restore(object? saved);

    // The save players keep on their own machines is plain data, where
    // <see cref="Save"/> is a machine-local opaque token.
    JsonNode? Write(object? saved) => null;
    object? Read(JsonNode? node) => null;
}

/// <summary>
/// State shared by the story scripts of a level. The collections are fixed instances, so scripts
/// mutate them and never replace them.
/// </summary>
public sealed class ScriptGame
{
    public IScriptSounds? Sounds { get; set; }

    public bool InCutscene { get; set; }
    public bool PlayerDiedInLevel { get; set; }

    public IScriptBoss? Boss { get; set; }
    /// <summary>
    /// Names compare case-insensitively, so scripts may write them in any case; the same applies to
    /// the sets below.
    /// </summary>
    public ISet<string> Achievements { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<Dlc> InstalledDlc { get; } = new HashSet<Dlc>();
    public IScriptDialogs? Dialogs { get; set; }
    public bool StaffLight { get; set; }

    public ScriptTutorial Tutorial { get; } = new();
    public ScriptBossFight BossFight { get; } = new();

    public ScriptHealthBar HealthBar { get; } = new();

    public ISet<string> SecretAreas { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> Moose { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> Ponies { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool DefaultAvatarSection { get; set; }
    public bool UnequipWeaponsSection { get; set; }
}
