// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>One pass of a technique: the shaders and states a draw runs with.</summary>
public sealed class EffectPass
{
    private readonly Effect effect;

    internal EffectPass(Effect effect) => this.effect = effect;

    /// <summary>
    /// Makes the pass current for the next draws: the effect brings its derived values up to date (as
    /// BasicEffect does with its matrices); the stand-in's draws run no shader, so nothing else is kept.
    /// </summary>
    public void Apply()
    {
        effect.ThrowIfDisposed();
        effect.OnApply();
    }
}
