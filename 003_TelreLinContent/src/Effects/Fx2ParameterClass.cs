namespace TelreLin.Content.Effects;

/// <summary>
/// A parameter's declared kind.
/// </summary>
public enum Fx2ParameterClass {
	/// <summary>
	/// Values count from zero in order, so reordering renumbers every later member.
	/// </summary>
	Scalar,
	Vector,
	MatrixRows,
	MatrixColumns,
	Object,
	Struct,
}
