using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>The inputs of a level's post-processing chain.</summary>
/// <param name="Scene">The rendered scene.</param>
/// <param name="Depth">The scene's depth.</param>
/// <param name="Globals">The effect's global attributes.</param>
internal readonly record struct ScenePost(Texture2D Scene, Texture2D Depth, GlobalEffectValues Globals);
