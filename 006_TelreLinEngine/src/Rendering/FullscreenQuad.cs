/*
 * Draws fullscreen effects with a fixed four-vertex triangle strip whose corners lie beyond clip
 * space, so its two triangles cover the whole viewport. The constructor fills one static buffer
 * and creates a dynamic one, and Dispose releases both. Each Draw sets blend and depth state and
 * the effect's DestinationDimensions. It then binds the static buffer, or refills the dynamic
 * buffer with texture coordinates moved by uvShift, and draws the strip once per pass of the
 * current technique.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Linq;

namespace TelreLin.Engine.Rendering;

/// <summary>The viewport-filling triangle strip that fullscreen effects draw.</summary>
internal sealed class FullscreenQuad : IDisposable
{
    /// <summary>
    /// Positions at ±1.5 map linearly to coordinates from -0.25 to 1.25. At x = -1 the u coordinate
    /// is -0.25 + 0.5 × 0.5 = 0, and at x = 1 it is 1, so the viewport's own edges sample 0 to 1,
    /// with v = 0 at the top.
    /// </summary>
    private static readonly VertexPositionTexture[] Corners =
    [
        new(new Vector3(1.5f, 1.5f, 1f), new Vector2(1.25f, -0.25f)),
        new(new Vector3(1.5f, -1.5f, 1f), new Vector2(1.25f, 1.25f)),
        new(new Vector3(-1.5f, 1.5f, 1f), new Vector2(-0.25f, -0.25f)),
        new(new Vector3(-1.5f, -1.5f, 1f), new Vector2(-0.25f, 1.25f)),
    ];

    private readonly VertexBuffer vertices;
    private readonly DynamicVertexBuffer shifted;

    public FullscreenQuad(GraphicsDevice device)
    {
        vertices = new(device, VertexPositionTexture.VertexDeclaration, 4, BufferUsage.WriteOnly);
        // If filling the first buffer or creating the second throws, the first buffer is disposed
        // before rethrowing, so a failed constructor holds nothing.
        try
        {
            vertices.SetData(Corners);
            shifted = new(device, VertexPositionTexture.VertexDeclaration, 4, BufferUsage.WriteOnly);
        }
        catch
        {
            vertices.Dispose();
            throw;
        }
    }

    /// <param name="destination">
    /// The value given to the effect's DestinationDimensions; unbounded when absent.
    /// </param>
    /// <param name="uvShift">
    /// An offset added to the corners' texture coordinates.
    /// </param>
    public void Draw(
        GraphicsDevice device,
        GameEffect effect,
        BlendState blend,
        DepthStencilState? depth = null,
        Vector2? destination = null,
        Vector2? uvShift = null)
    {
        device.BlendState = blend;
        // A null depth state turns depth testing off.
        device.DepthStencilState = depth ?? DepthStencilState.None;
        new FnaEffectParameters(effect.Effect)
            .SetValue("DestinationDimensions", destination ?? new(float.PositiveInfinity));

        if (uvShift is { } shift)
        {
            // Copies of the corners keep their positions and move only their texture coordinates.
            // Discard replaces the dynamic buffer's previous contents on each call.
            VertexPositionTexture[] moved = Corners
                .Select(c =>
                {
                    VertexPositionTexture copy = c;
                    copy.TextureCoordinate += shift;
                    return copy;
                })
                .ToArray();
            shifted.SetData(moved, 0, moved.Length, SetDataOptions.Discard);
            device.SetVertexBuffer(shifted);
        }
        else
        {
            device.SetVertexBuffer(vertices);
        }
        foreach (EffectPass pass in effect.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Four strip vertices give two triangles.
            device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
    }

    public void Dispose()
    {
        vertices.Dispose();
        shifted.Dispose();
    }
}
