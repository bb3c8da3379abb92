/*
 * Uploads a light volume's positions and 16-bit indices into write-only GPU buffers once. Callers
 * then bind them and draw them as a triangle list under each pass of an effect. Bind and Draw are
 * separate, so one Bind serves many Draw calls.
 */
namespace TelreLin.Engine.Rendering;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// A light volume's vertex and index buffers; Draw runs every pass of the effect's
// current technique.
internal sealed class LightMesh : System.IDisposable
{
    /// <summary>
    /// Holds only a three-float position per vertex, matching the Vector3 arrays the constructor
    /// uploads.
    /// </summary>
    static readonly VertexDeclaration Positions = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0));

    readonly VertexBuffer vertices;
    readonly IndexBuffer indices;
    /// <summary>
    /// The triangle count is the index count divided by three: 240 indices give 80 triangles.
    /// </summary>
    readonly int primitives;

    public LightMesh(GraphicsDevice device, (Vector3[] Vertices, ushort[] Indices) mesh)
    {
        vertices = new VertexBuffer(device, Positions, mesh.Vertices.Length, BufferUsage.WriteOnly);
        IndexBuffer? index = null;
        // If an upload or the index buffer creation throws, the buffers made so far are disposed
        // before rethrowing.
        try
        {
            vertices.SetData(mesh.Vertices);
            index = new IndexBuffer(device, IndexElementSize.SixteenBits, mesh.Indices.Length, BufferUsage.WriteOnly);
            index.SetData(mesh.Indices);
        }
        catch
        {
            vertices.Dispose();
            index?.Dispose();
            throw;
        }
        indices = index;
        primitives = mesh.Indices.Length / 3;
    }

    /// <summary>
    /// Draw renders whatever buffers are bound on the device, so this must run first with the same
    /// mesh.
    /// </summary>
    public void Bind(GraphicsDevice device)
    {
        device.SetVertexBuffer(vertices);
        device.Indices = indices;
    }

    // The culling is set after each pass is applied, so it overrides the pass's own state.
    public void Draw(GraphicsDevice device, Effect effect, RasterizerState cull)
    {
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.RasterizerState = cull;
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                vertices.VertexCount, 0, primitives);
        }
    }

    public void Dispose()
    {
        vertices.Dispose();
        indices.Dispose();
    }
}
