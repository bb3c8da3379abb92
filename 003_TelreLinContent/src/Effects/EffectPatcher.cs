/*
 * Rewrites a compiled effect binary so it keeps only states the renderer supports, and reports how
 * much changed. Patch parses the effect, then edits a copy of everything after the first 8 bytes
 * in place: it lowers pass state counts and turns unsupported sampler records into Clamp. Shader
 * resources are re-serialized with state indices renumbered for the shortened passes, and
 * pass-bound code goes through Preshader.Widen. The removed 16-byte state records are then cut
 * out, and the rebuilt resources replace the original resource section.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;

namespace TelreLin.Content.Effects;

public sealed record EffectPatchResult(
	byte[] Bytecode,
	int RemovedStates,
	int ChangedSamplerStates,
	int WidenedPreshaders);

/// <remarks>
/// A patch that finds nothing to change returns the input as it is.
/// </remarks>
public static class EffectPatcher
{
	/// <summary>
	/// Operations below this are render states.
	/// </summary>
	private const int RenderStateCount = 103;

	/// <summary>
	/// Only these states exist in FNA's renderer.
	/// </summary>
	private static readonly FrozenSet<int> FnaRenderStates = FrozenSet.ToFrozenSet(
	[
		0,  1,  3,  6,  7,  8,  9,  13, 22, 23, 24, 25, 26,
		27, 28, 29, 67, 68, 73, 75, 78, 79, 88, 89, 90, 91, 92,
		93, 94, 95, 96, 98, 99, 100, 101, 102
	]);

	private const int StateEntrySize = 16;

	private const int ParameterBinding = -1;

	public const int SamplerAddressU = 165;

	public const int SamplerAddressW = 167;
	public const int SamplerBorderColor = 168;

	/// <remarks>
	/// Skipping the operation makes the sampler wrap, so `Clamp` can only be the substitute.
	/// </remarks>
	public const uint AddressClamp = 3;
	public const uint AddressBorder = 4;
	public const uint AddressMirrorOnce = 5;

	/// <summary>
	/// Only operations below RenderStateCount are tested; 2 is unsupported, 0 is kept, and 150
	/// gives false.
	/// </summary>
	public static bool IsUnsupportedRenderState(int operation) =>
		operation < RenderStateCount && !FnaRenderStates.Contains(operation);

	public static bool IsUnsupportedSamplerState(int operation, uint value) =>
		operation == SamplerBorderColor ||
		(operation is >= SamplerAddressU and <= SamplerAddressW && value is AddressBorder or AddressMirrorOnce);

	public static EffectPatchResult Patch(byte[] effect)
	{
		var parsed = Fx2Effect.Parse(effect);

		// Parser offsets are applied to this copy, so they count from byte 8 of the effect. The
		// first 8 bytes are copied back unchanged.
		var blob = effect[8..].ToArray();
		var renumbered = new List<int>();
		var mappings = new Dictionary<(int, int, int), int>();
		foreach (var pass in parsed.Passes)
		{
			var kept = 0;
			for (var i = 0; i < pass.States.Count; i++)
			{
				if (IsUnsupportedRenderState(pass.States[i].Operation))
				{
					renumbered.Add(pass.States[i].At);
					continue;
				}

				// Maps each kept state's original index to its index after removal. With
				// operations [0, 2, 7], operation 2 is dropped, so index 0 stays 0 and index 2
				// becomes 1.
				mappings[(pass.Technique, pass.Pass, i)] = kept++;
			}

			Write(blob, pass.CountAt, (uint) kept);
		}

		// Unsupported address modes are replaced with Clamp instead of being skipped.
		var changedSamplers = 0;
		foreach (var state in parsed.SamplerStates)
		{
			var unsupportedAddress =
				state.Operation is >= SamplerAddressU and <= SamplerAddressW &&
				state.Value is AddressBorder or AddressMirrorOnce;

			if (unsupportedAddress)
			{
				Write(blob, state.ValueAt, AddressClamp);
				changedSamplers++;
			}
			else if (state.Operation == SamplerBorderColor)
			{
				// Rewrites the border color record in place as an AddressU = Clamp record instead
				// of deleting it, so no sampler bytes shift.
				Write(blob, state.At, SamplerAddressU);
				Write(blob, state.ValueAt, AddressClamp);
				changedSamplers++;
			}
		}

		var widened = 0;
		var tail = new List<byte>();
		foreach (var resource in parsed.Resources)
		{
			var state = resource.State;
			var code = resource.Code;
			if (resource.Technique != ParameterBinding)
			{
				// Resources with Technique -1 are bound to a parameter and keep their state field.
				// Any other resource needs its state to survive, because a removed state has no
				// new index.
				if (!mappings.TryGetValue((resource.Technique, resource.Pass, resource.State), out state))
					throw new InvalidDataException($"a shader is bound to a removed state {resource.State}");

				(code, var added) = Preshader.Widen(code);
				widened += added;
			}

			AppendHeader(tail, resource, state, code.Length);
			tail.AddRange(code);
			tail.AddRange(new byte[Fx2Effect.Align(code.Length) - code.Length]);
		}

		// When nothing changed, the original array is returned and the rebuilt tail is discarded.
		if (renumbered.Count == 0 && changedSamplers == 0 && widened == 0)
			return new EffectPatchResult(effect, 0, 0, 0);

		// Everything from the first resource's offset onward is replaced by the tail. With no
		// resources, the whole blob is kept.
		var definition = parsed.Resources.Count == 0 ? blob.Length : parsed.Resources[0].At;

		var output = new List<byte>(effect.Length + tail.Count);
		output.AddRange(effect.AsSpan(..8).ToArray());

		var position = 0;
		// Copies the gaps between removed records in ascending order. Removing records at 40 and
		// 72 copies 0–40, 56–72, then 88 up to the definition offset.
		foreach (var index in renumbered.Order())
		{
			output.AddRange(blob.AsSpan(position, index - position).ToArray());
			position = index + StateEntrySize;
		}

		output.AddRange(blob.AsSpan(position, definition - position).ToArray());

		output.AddRange(tail);

		return new EffectPatchResult(output.ToArray(), renumbered.Count, changedSamplers, widened);
	}

	/// <summary>
	/// Becomes the resource's own header, which opens with exactly these fields.
	/// </summary>
	private static void AppendHeader(List<byte> tail, Fx2Resource resource, int state, int size)
	{
		// Six little-endian 32-bit fields, 24 bytes in all: technique, pass, element, state, usage
		// and code size.
		Span<byte> header = stackalloc byte[6 * sizeof(int)];
		BinaryPrimitives.WriteInt32LittleEndian(header, resource.Technique);
		BinaryPrimitives.WriteInt32LittleEndian(header[4..], resource.Pass);
		BinaryPrimitives.WriteInt32LittleEndian(header[8..], resource.Element);
		BinaryPrimitives.WriteInt32LittleEndian(header[12..], state);
		BinaryPrimitives.WriteInt32LittleEndian(header[16..], resource.Usage);
		BinaryPrimitives.WriteInt32LittleEndian(header[20..], size);

		tail.AddRange(header.ToArray());
	}

	private static void Write(byte[] blob, int at, uint value) =>
		BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(at), value);
}
