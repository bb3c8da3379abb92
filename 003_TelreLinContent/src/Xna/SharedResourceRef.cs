namespace TelreLin.Content.Xna;

/// <summary>
/// Index into a content's shared-resource array. Used by mesh parts to reference
/// an XNA <c>Effect</c> (or other shared resource) that belongs to the parent
/// <see cref="ModelContent"/>.
/// </summary>
public readonly record struct SharedResourceRef(int Index);
