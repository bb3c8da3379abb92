using System.Collections.Generic;

using XnaMatrix = Microsoft.Xna.Framework.Matrix;

namespace TelreLin.Content.Xna;

/// <summary>
/// A single bone within a <see cref="ModelContent"/>: its name, transform,
/// optional parent bone index and the indices of its child bones.
/// </summary>
public sealed record ModelBoneContent(
    string? Name,
    XnaMatrix Transform,
    int? Parent,
    IReadOnlyList<int> Children);
