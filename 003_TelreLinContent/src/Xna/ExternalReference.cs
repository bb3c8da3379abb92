namespace TelreLin.Content.Xna;

/// <summary>
/// A path to a child XNB that should be resolved at runtime relative to a consumer-
/// provided base directory.
/// </summary>
/// <remarks>
/// Storing the path string (rather than a resolved <c>ContentManager</c>.RootDirectory
/// + path) keeps content agnostic to the destination game: the same compiled artifact
/// can be loaded against different root directories without rebuilding.
/// </remarks>
public sealed record ExternalReference(string Path);
