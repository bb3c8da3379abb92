using System.Text;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>A model read and uploaded as the viewer and the levels load one: its batches and the textures they share.</summary>
public sealed class RenderGpuLevelTests : IDisposable
{
	const string Framework = "Microsoft.Xna.Framework.Content.";

	readonly string root = Directory.CreateTempSubdirectory("telrelin-level").FullName;

	public void Dispose() => Directory.Delete(root, true);

	/// <summary>Writes an XNA 3.1 asset: its type readers, its shared resource count, then <paramref name="objects"/>.</summary>
	void Asset(string name, string[] readers, int shared, Action<BinaryWriter> objects)
	{
		var body = new MemoryStream();
		using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
		{
			writer.Write7BitEncodedInt(readers.Length);
			foreach (var reader in readers)
			{
				writer.Write(Framework + reader);
				writer.Write(0);
			}

			writer.Write7BitEncodedInt(shared);
			objects(writer);
		}

		var path = Path.Combine(root, name + ".xnb");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using var file = new BinaryWriter(File.Create(path));
		file.Write("XNBw"u8);
		file.Write((byte)4);
		file.Write((byte)0);
		file.Write((uint)(10 + body.Length));
		file.Write(body.ToArray());
	}

	static void Floats(BinaryWriter writer, params float[] values) => Array.ForEach(values, writer.Write);

	/// <summary>
	/// A model of one bone and one mesh: a textured triangle drawn by two parts, the first with the
	/// picture "crate" beside the model, the second with "missing", which is not there.
	/// </summary>
	void Model()
	{
		Asset("Models/Box", ["ModelReader", "StringReader", "VertexDeclarationReader", "VertexBufferReader",
			"IndexBufferReader", "BasicEffectReader"], 2, w =>
		{
			w.Write7BitEncodedInt(1);
			w.Write(1u);
			w.Write7BitEncodedInt(2);
			w.Write("Root");
			Floats(w, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
			w.Write((byte)0); // no parent
			w.Write(0u); // no children
			w.Write(1u);
			w.Write7BitEncodedInt(3);
			w.Write(2u);
			foreach (var (offset, format, usage) in new[]
			         {
				         (0, VertexElementFormatXna31.Vector3, VertexElementUsageXna31.Position),
				         (12, VertexElementFormatXna31.Vector2, VertexElementUsageXna31.TextureCoordinate),
			         })
			{
				w.Write((ushort)0);
				w.Write((ushort)offset);
				w.Write((byte)format);
				w.Write((byte)0);
				w.Write((byte)usage);
				w.Write((byte)0);
			}

			w.Write(1u);
			w.Write7BitEncodedInt(2);
			w.Write("Box");
			w.Write((byte)1); // under the root bone
			Floats(w, 0, 0, 0, 1);
			w.Write7BitEncodedInt(4);
			w.Write(60);
			Floats(w, 0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1);
			w.Write7BitEncodedInt(5);
			w.Write((byte)1);
			w.Write(6);
			w.Write((short)0);
			w.Write((short)1);
			w.Write((short)2);
			w.Write7BitEncodedInt(0);
			w.Write(2u);
			for (var part = 1; part <= 2; part++)
			{
				foreach (var value in new uint[] { 0, 0, 3, 0, 1, 0 })
				{
					w.Write(value);
				}

				w.Write7BitEncodedInt(0);
				w.Write7BitEncodedInt(part);
			}

			w.Write((byte)1);
			w.Write7BitEncodedInt(0);
			foreach (var picture in new[] { "crate", "missing" })
			{
				w.Write7BitEncodedInt(6);
				w.Write(picture);
				Floats(w, 0, 0, 0, 1, 1, 1, 0, 0, 0, 16, 1);
				w.Write((byte)0);
			}
		});
		Asset("Models/crate", ["Texture2DReader"], 0, w =>
		{
			w.Write7BitEncodedInt(1);
			w.Write((int)SurfaceFormatXna31.Color);
			w.Write(2u);
			w.Write(2u);
			w.Write(1u);
			w.Write(16);
			w.Write(new byte[16]);
		});
	}

	[Fact]
	public async Task AModelUploadsEachPictureOnceAndLeavesAMissingOneOutWithAWarning()
	{
		Model();
		var loader = new ContentLoader(new ContentFileSystem(root), XnbReaderRegistry.Magicka);
		var gpu = new RenderQueue<GraphicsDevice>();
		var device = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, new PresentationParameters());

		// The sky names the same picture as the first part, by its full path.
		var loading = Task.Run(() => GpuLevel.Load(loader, "Models/Box", gpu, new SkyMapSettings("Models/crate", Microsoft.Xna.Framework.Vector3.One)));
		var deadline = DateTime.UtcNow.AddSeconds(30);
		while (!loading.IsCompleted && DateTime.UtcNow < deadline)
		{
			gpu.RunPending(device);
			Thread.Sleep(1);
		}

		using var level = await loading;
		Assert.Equal(2, level.BatchCount);
		var crate = Assert.IsType<Texture2D>(level.TextureFor(new ExternalReference("crate")));
		Assert.Equal(2, crate.Width);
		Assert.Same(crate, level.Batches[0].Diffuse);
		Assert.Same(crate, level.SkyMap);
		Assert.Null(level.Batches[1].Diffuse);
		Assert.Null(level.TextureFor(new ExternalReference("missing")));
		Assert.Contains("missing", Assert.Single(level.Warnings));

		// A plain model has no lights of its own, so the level keeps the default sun, and no parts.
		Assert.Equal(SceneLighting.Default, level.Sun);
		Assert.Empty(level.PartUnrests);
		Assert.Null(level.CameraMesh);
	}
}
