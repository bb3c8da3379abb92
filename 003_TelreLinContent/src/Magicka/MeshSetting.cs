/*
 * Immutable record holding a named mesh's visibility and shadow-casting flags.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record MeshSetting(
    string MeshName,
    bool Visible,
    bool CastShadows);
