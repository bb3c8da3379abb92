// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A compiled effect. The stand-in runs no shader: it keeps the bytecode and answers, from the binary's own
/// tables, the parameters and techniques the effect declares (null for a name it does not declare, as XNA
/// answers), and each parameter keeps the values set on it.
/// </summary>
public class Effect : GraphicsResource
{
    /// <summary>
    /// An effect from D3D9 effect bytecode (fx_2_0, with or without XNA's header); throws
    /// InvalidOperationException when the bytes are not an effect.
    /// </summary>
    public Effect(GraphicsDevice graphicsDevice, byte[] effectCode) : base(graphicsDevice)
    {
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        ArgumentNullException.ThrowIfNull(effectCode);
        EffectBinary binary = EffectBinary.Read(effectCode);
        Bytecode = (byte[])effectCode.Clone();
        Parameters = new EffectParameterCollection(binary.Parameters);
        Techniques = new EffectTechniqueCollection(binary.Techniques
            .Select(t => new EffectTechnique(t.Name, t.Passes.Select(_ => new EffectPass(this)).ToList())).ToList());
        CurrentTechnique = Techniques.Count > 0 ? Techniques[0] : null;
    }

    /// <summary>An effect whose parameters and techniques its subclass builds itself (BasicEffect, which has no bytecode here).</summary>
    private protected Effect(GraphicsDevice graphicsDevice, IReadOnlyList<EffectParameter> parameters,
        IEnumerable<(string Name, string[] Passes)> techniques) : base(graphicsDevice)
    {
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        Bytecode = [];
        Parameters = new EffectParameterCollection(parameters);
        Techniques = new EffectTechniqueCollection(techniques
            .Select(t => new EffectTechnique(t.Name, t.Passes.Select(_ => new EffectPass(this)).ToList())).ToList());
        CurrentTechnique = Techniques.Count > 0 ? Techniques[0] : null;
    }

    /// <summary>The bytecode the effect was made from.</summary>
    internal byte[] Bytecode { get; }

    /// <summary>The parameters the effect declares.</summary>
    public EffectParameterCollection Parameters { get; }

    /// <summary>The techniques the effect declares.</summary>
    public EffectTechniqueCollection Techniques { get; }

    /// <summary>The technique draws use (the first one until another is chosen).</summary>
    public EffectTechnique? CurrentTechnique { get; set; }

    /// <summary>Brings values derived from others up to date before a pass is applied; BasicEffect works out its matrices here.</summary>
    protected internal virtual void OnApply() => ThrowIfDisposed();
}
