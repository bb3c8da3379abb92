namespace TelreLin.Engine.Scripting;

/// <summary>
/// How <see cref="SetFactionAction"/> applies its factions to a character's own: replaced,
/// added to, or taken from.
/// </summary>
public enum OperationAction
{
    /// <summary>The factions replace the character's own; the default, so a plain
    /// <c>setFaction</c> sets.</summary>
    Set,

    /// <summary>The factions are added to the character's own.</summary>
    Add,

    /// <summary>The factions are taken from the character's own.</summary>
    Remove,
}
