using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Xnb;

namespace TelreLin.Game.Viewer;

/// <summary>The things the viewer can show: every scene of every level, then every model under <c>Models</c>.
///
/// A scene names the model to show and the settings it is drawn with, and that is what makes a level recognisable.</summary>
public sealed class SceneCatalog
{
    const string ModelsDirectory = "Models";

    public SceneCatalog(IReadOnlyList<ViewerScene> scenes, IReadOnlyList<ViewerScene> models, IReadOnlyList<string> problems)
    {
        // Copied, so a later change to the caller's lists does not reach the catalog.
        Scenes = [.. scenes];
        Models = [.. models];
        Problems = [.. problems];
        // Every index below Scenes.Count is a scene and every one from it on is a model; Find and
        // SectionStarts rely on that order.
        Items = [.. Scenes, .. Models];
        // With 12 scenes and 40 models this is [0, 12], so one page per heading.
        SectionStarts = Scenes.Count > 0 && Models.Count > 0 ? [0, Scenes.Count] : Array.Empty<int>();
    }

    public IReadOnlyList<ViewerScene> Scenes { get; }
    public IReadOnlyList<ViewerScene> Models { get; }

    /// <summary>Levels and models that would not read, for a log - a broken corner of the catalog must not
    /// cost the whole of it.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>Scenes first, then models.</summary>
    public IReadOnlyList<ViewerScene> Items { get; }

    /// <summary>The index a screen section starts at - 0, then <see cref="Scenes"/>.Count - for a
    /// Page-Up/Page-Down of one screen per heading. Empty without both kinds: nothing to page over.</summary>
    public IReadOnlyList<int> SectionStarts { get; }

    public static SceneCatalog Load(ContentFileSystem files)
    {
        ArgumentNullException.ThrowIfNull(files);
        List<string> problems = [];
        List<ViewerScene> scenes = LoadScenes(files, problems);
        List<ViewerScene> models = LoadModels(files, problems);
        return new SceneCatalog(scenes, models, problems);
    }

    /// <summary>The index of the item to show first: a scene's name (case-insensitive), or a model's path. Zero without
    /// a name - the first scene, which is what the game itself shows - and -1 if nothing matches.</summary>
    public int Find(string? name)
    {
        if (name is null)
            return 0;
        // Only model paths are normalised; a scene name is compared as given.
        string asset = ContentFileSystem.Normalize(name);

        for (int i = 0; i < Items.Count; i++)
        {
            ViewerScene item = Items[i];
            // A model path matches only a loose model, never a scene that happens to show that
            // model.
            if (item.Scene.Equals(name, StringComparison.OrdinalIgnoreCase)
                || (i >= Scenes.Count && item.Model.Equals(asset, StringComparison.OrdinalIgnoreCase)))
                return i;
        }

        return -1;
    }

    /// <summary>Every scene of every level, each once: a scene that more than one level names is listed under the
    /// first of them.</summary>
    static List<ViewerScene> LoadScenes(ContentFileSystem files, List<string> problems)
    {
        List<ViewerScene> scenes = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string levelPath in files.ListFiles("Levels", recursive: true).Where(p => p.EndsWith(".lvl", StringComparison.OrdinalIgnoreCase)))
        {
            LevelDefinition level;
            try
            {
                // Only read failures are caught; any other exception ends the whole catalog load.
                level = LevelReader.Read(new MemoryStream(files.ReadAllBytes(levelPath)), levelPath);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                problems.Add($"{levelPath}: {ex.Message}");
                continue;
            }

            string levelName = Path.GetFileNameWithoutExtension(levelPath);
            // seen.Add is false for a scene already met, so only its first level keeps it; a scene
            // that then fails to read is still marked seen and is not tried again under a later
            // level.
            foreach (string scenePath in level.Scenes.Where(seen.Add))
            {
                try
                {
                    SceneDefinition scene = SceneReader.Read(new MemoryStream(files.ReadAllBytes(scenePath)), scenePath);
                    scenes.Add(new ViewerScene(levelName, scene.Name, scene.Model, scene.Settings));
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    problems.Add($"{scenePath}: {ex.Message}");
                }
            }
        }

        return scenes;
    }

    /// <summary>Every .xnb under <c>Models</c> whose first type reader is one of <see cref="ModelReaders"/>; nothing
    /// else in a file says whether it is a model. A file that would not read is a problem, not the end of the list.</summary>
    static List<ViewerScene> LoadModels(ContentFileSystem files, List<string> problems)
    {
        // Independent per file, so the whole sweep can run in parallel; AsOrdered keeps the order of the listing.
        (string Path, bool IsModel, string? Problem)[] all = [.. files.ListFiles(ModelsDirectory, recursive: true).Where(p => p.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase)).AsParallel().AsOrdered()
            .Select(path =>
            {
                try
                {
                    IReadOnlyList<XnbTypeReader> readers = XnbFile.Read(files.ReadAllBytes(path)).TypeReaders;
                    // Only the first type reader decides; a file with none is not a model.
                    return (path, IsModel: readers.Count > 0 && ModelReaders.Contains(readers[0].ShortName), (string?)null);
                }
                catch (Exception ex) when (ex is not (OutOfMemoryException or OperationCanceledException))
                {
                    return (Path: path, false, $"{path}: {ex.Message}");
                }
            })];

        problems.AddRange(all.Select(k => k.Problem).OfType<string>());
        // "Models/Trees/Oak.xnb" becomes the asset "Models/Trees/Oak", listed under "Models/Trees"
        // as "Oak". With no '/', the level is "" and the name is the whole asset. Models carry no
        // scene settings.
        return [.. all.Where(k => k.IsModel).Select(k => k.Path[..^".xnb".Length]).Select(asset => new ViewerScene(asset[..Math.Max(asset.LastIndexOf('/'), 0)], asset[(asset.LastIndexOf('/') + 1)..], asset, null))];
    }

    /// <summary>
    /// Ordinal, so the reader names must match in case too.
    /// </summary>
    static readonly HashSet<string> ModelReaders = new(StringComparer.Ordinal) { "ModelReader", "SkinnedModelReader" };
}
