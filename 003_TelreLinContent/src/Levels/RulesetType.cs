namespace TelreLin.Content.Levels;

/// <summary>
/// A level's ruleset.
/// </summary>
public enum RulesetType {
	/// <summary>
	/// Survival is zero and the default. Versus is 2, and the order fixes each value.
	/// </summary>
	Survival,
	TimedObjective,
	Versus
}
