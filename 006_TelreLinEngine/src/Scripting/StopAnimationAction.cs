
namespace TelreLin.Engine.Scripting;

/// <summary>
/// The action that pauses one of the level's animations (<c>&lt;stopAnim&gt;</c>), by the name a
/// script part has for it. What that means to the part is the part's own business; see
/// <see cref="AnimationPart"/>.
/// </summary>
public sealed class StopAnimationAction : ScriptAction
{
	#region Properties

	public string Name { get; set; } = "";

	/// <summary>Whether the parts grouped under this one are stopped too (<c>&lt;animGroup&gt;</c>, the
	/// default): the objects that only move together with it.</summary>
	public bool Children { get; set; } = true;

	#endregion

	#region Methods

	/// <summary>
	/// A name that finds no part does nothing and raises no error; Children decides whether grouped
	/// parts stop too.
	/// </summary>
	protected override void Execute() => Scene.Places.Part(Name)?.Stop(Children);

	#endregion
}
