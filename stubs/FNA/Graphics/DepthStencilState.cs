// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>Whether draws test against and write the depth buffer, and how they compare. The stand-in keeps the values.</summary>
public class DepthStencilState : GraphicsResource
{
    /// <summary>Tests and writes depth.</summary>
    public static readonly DepthStencilState Default = new(true, true);

    /// <summary>Tests depth without writing it.</summary>
    public static readonly DepthStencilState DepthRead = new(true, false);

    /// <summary>Neither tests nor writes depth.</summary>
    public static readonly DepthStencilState None = new(false, false);

    /// <summary>A state that tests and writes depth with LessEqual.</summary>
    public DepthStencilState() : base(null)
    {
    }

    private DepthStencilState(bool enable, bool write) : base(null)
    {
        DepthBufferEnable = enable;
        DepthBufferWriteEnable = write;
    }

    /// <summary>Whether draws are tested against the depth buffer.</summary>
    public bool DepthBufferEnable { get; set; } = true;

    /// <summary>Whether draws write the depth buffer.</summary>
    public bool DepthBufferWriteEnable { get; set; } = true;

    /// <summary>The test a pixel's depth must pass against the buffer's.</summary>
    public CompareFunction DepthBufferFunction { get; set; } = CompareFunction.LessEqual;
}
