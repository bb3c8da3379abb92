using System.Buffers.Binary;
using System.Text;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Xnb;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>The <c>--check-effects</c> warmup over a content folder's effects: one loads, one fails, one is known broken.</summary>
public sealed class RenderEffectWarmupTests : IDisposable
{
	readonly string root = Directory.CreateTempSubdirectory("telrelin-warmup").FullName;

	public void Dispose() => Directory.Delete(root, true);

	/// <summary>
	/// A compiled D3D9 effect (fx_2_0) declaring one float parameter "Tint" and a technique "T" of one
	/// pass "P", with no shaders: the tag, the tables' offset, then the strings, the type, the value and
	/// the tables, every offset counted from after the first two words.
	/// </summary>
	static byte[] Effect()
	{
		var words = new List<uint> { 0 };
		void Text(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text + "\0");
			words.Add((uint)bytes.Length);
			var padded = new byte[(bytes.Length + 3) & ~3];
			bytes.CopyTo(padded, 0);
			for (var i = 0; i < padded.Length; i += 4)
			{
				words.Add(BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan(i)));
			}
		}

		Text("Tint"); // at 4
		Text("T"); // at 16
		Text("P"); // at 24
		words.AddRange([3, 0, 4, 0, 0, 1, 1]); // at 32: a float scalar named Tint
		words.Add(BitConverter.SingleToUInt32Bits(1)); // at 60: its value
		var tables = (uint)words.Count * 4;
		words.AddRange([1, 1, 0, 0]); // one parameter, one technique
		words.AddRange([32, 60, 0, 0]); // the parameter: type, value, flags, no annotations
		words.AddRange([16, 0, 1, 24, 0, 0]); // the technique and its pass, without states
		words.AddRange([0, 0]); // no objects, no shaders

		var effect = new byte[8 + words.Count * 4];
		BinaryPrimitives.WriteUInt32LittleEndian(effect, 0xFEFF0901);
		BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(4), tables);
		for (var i = 0; i < words.Count; i++)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(8 + i * 4), words[i]);
		}

		return effect;
	}

	/// <summary>Writes <paramref name="bytecode"/> as an XNA 3.1 effect asset under Shaders/.</summary>
	void Asset(string name, byte[] bytecode)
	{
		var body = new MemoryStream();
		using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
		{
			writer.Write7BitEncodedInt(1);
			writer.Write("Microsoft.Xna.Framework.Content.EffectReader");
			writer.Write(0);
			writer.Write7BitEncodedInt(0);
			writer.Write7BitEncodedInt(1);
			writer.Write(bytecode.Length);
			writer.Write(bytecode);
		}

		var file = new MemoryStream();
		using (var writer = new BinaryWriter(file))
		{
			writer.Write("XNBw"u8);
			writer.Write((byte)4);
			writer.Write((byte)0);
			writer.Write((uint)(10 + body.Length));
			writer.Write(body.ToArray());
		}

		Directory.CreateDirectory(Path.Combine(root, "Shaders"));
		File.WriteAllBytes(Path.Combine(root, "Shaders", name + ".xnb"), file.ToArray());
	}

	[Fact]
	public async Task TheReportListsWhatLoadedFailedAndWasSkippedAndFailuresSetTheExitCode()
	{
		Asset("Good", Effect());
		Asset("Bad", [1, 2, 3, 4]);
		// Listed as known broken, so it is never read: its bytes do not matter.
		Asset("ArcaneEffect", [0]);

		var loader = new ContentLoader(new ContentFileSystem(root), XnbReaderRegistry.Magicka);
		var gpu = new RenderQueue<GraphicsDevice>();
		var device = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, new PresentationParameters());
		using var library = new ShaderLibrary(new ShaderSource(loader), gpu);

		var warming = Task.Run(() => EffectWarmup.Run(library, gpu));
		var deadline = DateTime.UtcNow.AddSeconds(30);
		while (!warming.IsCompleted && DateTime.UtcNow < deadline)
		{
			// This thread stands in for the graphics thread the effects are made and applied on.
			gpu.RunPending(device);
			Thread.Sleep(1);
		}

		var report = await warming;
		Assert.Equal(["Good"], report.Loaded);
		Assert.StartsWith("ArcaneEffect: ", Assert.Single(report.KnownBroken));
		Assert.StartsWith("Bad: ", Assert.Single(report.Failed));
		Assert.Equal(1, report.ExitCode);
		Assert.StartsWith("effects: 1 loaded, 1 known broken, 1 failed", report.Summary);
		Assert.Contains("failed Bad: ", report.Summary);

		// A known-broken effect is skipped on purpose and does not fail the check.
		Assert.Equal(0, (report with { Failed = [] }).ExitCode);
	}
}
