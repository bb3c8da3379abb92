// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The sampler states bound to the device's texture slots.</summary>
public sealed class SamplerStateCollection
{
    private readonly SamplerState?[] states;

    internal SamplerStateCollection(int slots)
    {
        states = new SamplerState?[slots];
        Array.Fill(states, SamplerState.LinearWrap);
    }

    /// <summary>The state of slot <paramref name="index"/> (LinearWrap until set).</summary>
    public SamplerState? this[int index]
    {
        get => states[index];
        set => states[index] = value;
    }
}
