// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Collections;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The techniques of an effect, by position or name.</summary>
public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique>
{
    private readonly IReadOnlyList<EffectTechnique> techniques;

    internal EffectTechniqueCollection(IReadOnlyList<EffectTechnique> techniques) => this.techniques = techniques;

    /// <summary>How many techniques there are.</summary>
    public int Count => techniques.Count;

    /// <summary>The technique at <paramref name="index"/>.</summary>
    public EffectTechnique this[int index] => techniques[index];

    /// <summary>The technique with that exact name, or null when the effect declares none, as XNA answers.</summary>
    public EffectTechnique? this[string name] => techniques.FirstOrDefault(t => t.Name == name);

    /// <inheritdoc/>
    public IEnumerator<EffectTechnique> GetEnumerator() => techniques.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
