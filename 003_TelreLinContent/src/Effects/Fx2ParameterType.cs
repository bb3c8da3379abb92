namespace TelreLin.Content.Effects;

/// <summary>
/// The type of a parameter.
/// </summary>
public enum Fx2ParameterType {
	/// <summary>
	/// Implicitly numbered from zero. Inserting a member shifts every value after it.
	/// </summary>
	Void,
	Bool,
	Int,
	Float,
	String,
	Texture,
	Texture1D,
	Texture2D,
	Texture3D,
	TextureCube,
	Sampler,
	Sampler1D,
	Sampler2D,
	Sampler3D,
	SamplerCube,
	PixelShader,
	VertexShader,
}
