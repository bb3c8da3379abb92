using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The action that shows where a level part is, whether it is animated or is a prop whose physics
/// changed it (<c>&lt;highlightAnim&gt;</c>, <c>&lt;highlightPhys&gt;</c>).
/// </summary>
public sealed class HighlightAnimAction : ScriptAction
{
	public override void Initialize()
	{
		// Only finiteness is checked; zero or negative times pass.
		if (!float.IsFinite(Time))
		{
			throw new InvalidDataException("<highlightAnim>: the time must be finite");
		}
	}

	#region Properties

	public string Name { get; set; } = "";

	/// <summary>For how long it is shown (<c>&lt;highlightAnim time="5"&gt;</c>).</summary>
	public float Time { get; set; } = 1f;

	#endregion

	#region Methods

	/// <summary>
	/// An unknown part name is ignored.
	/// </summary>
	protected override void Execute() => Scene.Places.Part(Name)?.Highlight(Time);

	#endregion
}

/// <summary>See <see cref="HighlightAnimAction"/>.</summary>
public sealed class HighlightPhysAction : ScriptAction
{
	#region Properties

	public string Id { get; set; } = "";

	/// <summary>
	/// Unlike HighlightAnimAction, this defaults to 0, not 1.
	/// </summary>
	public float Time { get; set; }

	#endregion

	public override void Initialize()
	{
		if (!float.IsFinite(Time))
		{
			throw new InvalidDataException("<highlightPhys>: the time must be finite");
		}
	}

	#region Methods

	protected override void Execute()
	{
		// Only a PhysicsProp with the hashed Id is highlighted; finding nothing, or another kind
		// of entity, does nothing.
		if (Scene.World.Entities.FindByUniqueId(Hash(Id)) is PhysicsProp prop)
		{
			prop.Highlight(Time);
		}
	}

	#endregion
}
