using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// An effect drawn over the finished scene before the post-processing chain, in ascending
/// <see cref="ZIndex"/> (ties keep the order they were added in).
/// </summary>
internal interface IScenePostEffect
{
    /// <summary>Where the effect draws among the others: lower first.</summary>
    int ZIndex { get; }

    /// <summary>
    /// Whether the effect samples the scene; only then is the scene copied for it, so that it
    /// never reads the target it draws into.
    /// </summary>
    bool ReadsScene { get; }

    /// <summary>Draws the effect over the bound scene target.</summary>
    void Draw(GraphicsDevice device, ScenePost post);
}
