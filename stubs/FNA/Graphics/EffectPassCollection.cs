// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Collections;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The passes of a technique, in order.</summary>
public sealed class EffectPassCollection : IEnumerable<EffectPass>
{
    private readonly IReadOnlyList<EffectPass> passes;

    internal EffectPassCollection(IReadOnlyList<EffectPass> passes) => this.passes = passes;

    /// <summary>The pass at <paramref name="index"/>.</summary>
    public EffectPass this[int index] => passes[index];

    /// <inheritdoc/>
    public IEnumerator<EffectPass> GetEnumerator() => passes.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
