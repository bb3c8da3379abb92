namespace TelreLin.Content.Levels;

/// <summary>Where a player starts in a level.</summary>
public sealed record LevelStart(
    string? Scene,
    string? Area,
    bool SpawnPlayers,
    bool NoItems,
    bool? ForceCamera,
    bool SpawnFairy)
{
    /// <summary>
    /// These values apply when there is no Start element and to any attribute it leaves out. A null
    /// ForceCamera means unset.
    /// </summary>
    public static LevelStart Default { get; } = new(
        Scene: null,
        Area: null,
        SpawnPlayers: true,
        NoItems: false,
        ForceCamera: null,
        SpawnFairy: true);

    /// <summary>The four player start areas, <c>area0..area3</c>.</summary>
    public IReadOnlyList<string> PlayerAreas => Area is null
        ? Array.Empty<string>()
        : [Area + "0", Area + "1", Area + "2", Area + "3"];
}
