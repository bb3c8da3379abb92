namespace TelreLin.Gameplay.AI.Fuzzy;

/// <summary>Used to determine the data source for <see cref="FuzzyVariableKind"/> in <see cref="FuzzyCondition"/>.</summary>
public enum FuzzyScope
{
    /// <summary>Stable world state (layout, faction, group info).</summary>
    Global,

    /// <summary>Influences the AI's own state (health, stamina, threat).</summary>
    Self,

    /// <summary>Influences the AI's behavior towards a target.</summary>
    Target,
}
