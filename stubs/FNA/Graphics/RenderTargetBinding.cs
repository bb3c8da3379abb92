// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A render target bound to an output slot: a 2D target, or one face of a cube target.</summary>
public readonly struct RenderTargetBinding
{
    /// <summary>A 2D target.</summary>
    public RenderTargetBinding(RenderTarget2D renderTarget)
    {
        RenderTarget = renderTarget ?? throw new ArgumentNullException(nameof(renderTarget));
        CubeMapFace = CubeMapFace.PositiveX;
    }

    /// <summary>One face of a cube target.</summary>
    public RenderTargetBinding(RenderTargetCube renderTarget, CubeMapFace cubeMapFace)
    {
        RenderTarget = renderTarget ?? throw new ArgumentNullException(nameof(renderTarget));
        CubeMapFace = cubeMapFace;
    }

    /// <summary>The target (a RenderTarget2D or a RenderTargetCube).</summary>
    public Texture RenderTarget { get; }

    /// <summary>The face drawn into when the target is a cube.</summary>
    public CubeMapFace CubeMapFace { get; }

    /// <summary>The surface draws go to: the top level, of the bound face for a cube.</summary>
    internal Surface Surface => RenderTarget is TextureCube cube ? cube.Face(CubeMapFace)[0] : ((Texture2D)RenderTarget).Levels[0];

    /// <summary>A 2D target bound whole.</summary>
    public static implicit operator RenderTargetBinding(RenderTarget2D renderTarget) => new(renderTarget);
}
