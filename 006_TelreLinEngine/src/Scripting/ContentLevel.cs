using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The level, read out of the content, for the engine: the same thing the scene already does for itself, but the
/// scene is a flyweight whose contents change under it between activations (1.7c).
/// </summary>
public sealed class ContentLevel(ContentFileSystem files, ContentLoader loader) : ILevelContent
{
	/// <summary>
	/// Checked at construction, so a missing file system fails here rather than on the first Scene
	/// call.
	/// </summary>
	private readonly ContentFileSystem files = files ?? throw new ArgumentNullException(nameof(files));
	/// <summary>
	/// Only Model uses the loader; a loaded root that is not a level model throws
	/// InvalidDataException naming the asset.
	/// </summary>
	private readonly ContentLoader loader = loader ?? throw new ArgumentNullException(nameof(loader));

	/// <summary>A scene exactly as the scene parts build from: through that same reader, and so once per scene,
	/// and the definition is a read so that what this gives the engine and what the scene builds from are the
	/// same thing rather than two reads that happen to agree.</summary>
	public SceneDefinition Scene(string path) => SceneReader.Read(new MemoryStream(files.ReadAllBytes(path)), path);

	/// <summary>The model, loaded through the content manager, as the scene's loads it: by its asset name.</summary>
	public LevelModelContent Model(string asset) =>
		loader.Load(asset).Root as LevelModelContent ?? throw new InvalidDataException(asset + " is not a level model");
}
