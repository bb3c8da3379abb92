using TelreLin.Content.Effects;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The vertex inputs the renderer's techniques read.
/// </summary>
public static class EffectInputs
{
	/// <summary>
	/// Index 0 is the first element of a usage, and index 1 the second, such as a second texture
	/// coordinate set.
	/// </summary>
	static ShaderInput In(VertexElementUsageXna31 usage, int index = 0) => new(usage, index);

	/// <summary>Level.fx RenderDeferred.</summary>
	public static IReadOnlyList<ShaderInput> RenderDeferred { get; } =
	[
		In(VertexElementUsageXna31.Position),
		In(VertexElementUsageXna31.Normal),
		In(VertexElementUsageXna31.TextureCoordinate),
		In(VertexElementUsageXna31.Tangent),
		In(VertexElementUsageXna31.TextureCoordinate, 1),
		In(VertexElementUsageXna31.Tangent, 1),
		In(VertexElementUsageXna31.Color)
	];

	/// <summary>Level.fx Additive.</summary>
	public static IReadOnlyList<ShaderInput> Additive { get; } =
	[
		In(VertexElementUsageXna31.Position),
		In(VertexElementUsageXna31.Color),
		In(VertexElementUsageXna31.TextureCoordinate)
	];

	/// <summary>Level.fx SkinnedModelDeferred.</summary>
	public static IReadOnlyList<ShaderInput> SkinnedModelDeferred { get; } =
	[
		In(VertexElementUsageXna31.Position),
		In(VertexElementUsageXna31.Normal),
		In(VertexElementUsageXna31.TextureCoordinate),
		In(VertexElementUsageXna31.BlendIndices),
		In(VertexElementUsageXna31.BlendWeight)
	];

	/// <summary>The liquid techniques (RenderDeferredLiquid, RenderDeferredLiquidBump).</summary>
	public static IReadOnlyList<ShaderInput> Liquid { get; } =
	[
		In(VertexElementUsageXna31.Position),
		In(VertexElementUsageXna31.Normal),
		In(VertexElementUsageXna31.Tangent),
		In(VertexElementUsageXna31.Binormal),
		In(VertexElementUsageXna31.TextureCoordinate),
		In(VertexElementUsageXna31.Color),
		In(VertexElementUsageXna31.Color, 1)
	];

	/// <summary>The liquid inputs without the second colour.</summary>
	public static IReadOnlyList<ShaderInput> LiquidVertices { get; } =
		[.. Liquid.Where(i => i != In(VertexElementUsageXna31.Color, 1))];

	/// <summary>Parses the vertex inputs from one effect resource.</summary>
	/// <param name="effect">The effect resource's data (the .fx bytecode).</param>
	/// <returns>The vertex inputs in order, distinct.</returns>
	public static IReadOnlyList<ShaderInput> Read(byte[] effect)
	{
		ArgumentNullException.ThrowIfNull(effect);
		// Only vertex shader resources contribute. Distinct keeps each input at its first
		// position, so an input read by several shaders appears once.
		return [.. Fx2Effect.Parse(effect).Resources
			.Where(r => ShaderBytecode.IsVertexShader(r.Code))
			.SelectMany(r => ShaderBytecode.VertexInputs(r.Code))
			.Distinct()];
	}

	/// <summary>The inputs a batch category's draw needs.</summary>
	/// <param name="batch">The category.</param>
	public static IReadOnlyList<ShaderInput> For(LevelBatch batch)
	{
		ArgumentNullException.ThrowIfNull(batch);
		// Additive is checked before the material, so an additive batch always gets the
		// three-input set, whatever its material.
		if (batch.Additive)
			return Additive;
		// Arms match in order, and any material not named here falls back to RenderDeferred.
		// Liquid and lava materials drop the second colour when batch.Liquid is zero or more, and
		// otherwise read all seven inputs.
		return batch.Material switch
		{
			SkinnedModelBasicEffectContent => SkinnedModelDeferred,
			RenderDeferredLiquidEffectContent or LavaEffectContent => batch.Liquid >= 0 ? LiquidVertices : Liquid,
			_ => RenderDeferred
		};
	}
}
