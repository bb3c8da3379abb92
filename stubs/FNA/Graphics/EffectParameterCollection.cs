// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Collections;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The parameters of an effect (or an array's elements, a structure's members), by position or name.</summary>
public sealed class EffectParameterCollection : IEnumerable<EffectParameter>
{
    private readonly IReadOnlyList<EffectParameter> parameters;

    internal EffectParameterCollection(IReadOnlyList<EffectParameter> parameters) => this.parameters = parameters;

    /// <summary>How many there are.</summary>
    public int Count => parameters.Count;

    /// <summary>The parameter at <paramref name="index"/>.</summary>
    public EffectParameter this[int index] => parameters[index];

    /// <summary>The parameter with that exact name, or null when the effect declares none, as XNA answers.</summary>
    public EffectParameter? this[string name] => parameters.FirstOrDefault(p => p.Name == name);

    /// <inheritdoc/>
    public IEnumerator<EffectParameter> GetEnumerator() => parameters.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
