using System.Buffers.Binary;

namespace TelreLin.Content.Effects;

/// <summary>
/// One render state of a pass.
/// </summary>
/// <param name="At">
/// Of the state record itself.
/// </param>
public readonly record struct Fx2State(int Operation, int At, uint Value);

/// <summary>
/// CountAt locates the pass's state count, as an offset into the data after the 8-byte header.
/// </summary>
public sealed record Fx2Pass(
	int Technique, int Pass,
	int CountAt,
	IReadOnlyList<Fx2State> States);

/// <summary>
/// At locates the operation field and ValueAt the value; both are rewritten in place.
/// </summary>
public readonly record struct Fx2SamplerState(
	int At,
	int Operation,
	int ValueAt,
	uint Value);

/// <summary>
/// One declared parameter of the effect.
/// </summary>
/// <param name="Flags">
/// Bit <see cref="SharedFlag" /> (0x01) marks the parameter as shared.
/// </param>
public sealed record Fx2Parameter(
	string Name,
	string Semantic,
	uint Flags,
	Fx2ParameterClass Class,
	Fx2ParameterType Type)
{
	public const uint SharedFlag = 1;

	public bool IsShared => (Flags & SharedFlag) != 0;
}
