
namespace TelreLin.Engine.Scripting;

/// <summary>
/// The action that resumes one of the level's animations (<c>&lt;resumeAnimation&gt;</c>), for the
/// length and the speed it asks for, rather than for those it was recorded with.
/// </summary>
public sealed class ResumeAnimationAction : ScriptAction
{
	public override void Initialize()
	{
		// !(Length >= 0) also rejects NaN, which Length < 0 would let through. Speed is only
		// checked for finiteness, so zero or negative passes.
		if (!(Length >= 0) || !float.IsFinite(Length) || !float.IsFinite(Speed))
		{
			throw new InvalidDataException(
				$"<resumeAnimation name=\"{Name}\">: the length must be finite and not negative, the speed finite");
		}
	}

	#region Properties

	public string Name { get; set; } = "";

	/// <summary>
	/// The seconds it is resumed for (<c>&lt;resumeAnimation length="6.2"&gt;</c>). <c>0</c> (the default)
	/// means as far as it can.
	/// </summary>
	public float Length { get; set; }

	/// <summary>The speed it is resumed at (<c>&lt;resumeAnimation speed="0.4"&gt;</c>): a fraction of the
	/// speed its order was made for. <c>1</c>, the default, is the speed it was made for.</summary>
	public float Speed { get; set; } = 1f;

	/// <summary>
	/// Whether the parts grouped under this one are resumed with it (<c>&lt;animGroup&gt;</c>).
	/// </summary>
	public bool Children { get; set; } = true;

	/// <summary>
	/// What this does about <i>looping</i>, overriding the part's own setting. Absent, the part's own
	/// setting decides, so a script that writes nothing at all is untouched.
	/// </summary>
	public bool? Loop { get; set; }

	#endregion

	#region Methods

	/// <summary>
	/// An unknown name is ignored; a null Loop leaves the part's own looping setting in force.
	/// </summary>
	protected override void Execute() => Scene.Places.Part(Name)?.Resume(Children, Length, Speed, Loop);

	#endregion
}
