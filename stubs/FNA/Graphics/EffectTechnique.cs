// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A technique of an effect: a name and the passes a draw goes through.</summary>
public sealed class EffectTechnique
{
    internal EffectTechnique(string name, IReadOnlyList<EffectPass> passes)
    {
        Name = name;
        Passes = new EffectPassCollection(passes);
    }

    /// <summary>The technique's name.</summary>
    public string Name { get; }

    /// <summary>Its passes, in order.</summary>
    public EffectPassCollection Passes { get; }
}
