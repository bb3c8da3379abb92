// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The base of everything a graphics device owns (textures, buffers, effects, states). The stand-in keeps
/// no GPU object, so disposing only marks the resource, and a disposed resource refuses further use.
/// </summary>
public abstract class GraphicsResource : IDisposable
{
    /// <summary>A resource of <paramref name="device"/> (null for the shared state objects).</summary>
    protected GraphicsResource(GraphicsDevice? device) => GraphicsDevice = device;

    /// <summary>The device that made the resource.</summary>
    public GraphicsDevice? GraphicsDevice { get; internal set; }

    /// <summary>Whether Dispose has been called.</summary>
    public bool IsDisposed { get; private set; }

    /// <summary>Releases the resource; later calls do nothing.</summary>
    public void Dispose()
    {
        if (IsDisposed)
            return;
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>Throws when the resource has been disposed, as XNA does on use after Dispose.</summary>
    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);
}
