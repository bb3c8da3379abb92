/*
 * Renders shadow maps for the frame's shadow-casting lights in view and hands them to the lighting
 * pass through the For lookups. Draw must run before those lookups each frame. It clears the last
 * results, takes pooled render targets by size, and renders casters through the caller's callback
 * with each light's view-projection. Finally it restores the back buffer and disposes the pooled
 * targets it did not use.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

// Shadow maps for the visible lights that cast shadows: a cube map per point light and
// a flat map per spot light, pooled by size from frame to frame.

internal sealed class LightShadows : System.IDisposable
{
    /// <summary>
    /// Every shadow texel is cleared to this value, which stays wherever no caster is drawn.
    /// </summary>
    static readonly Vector4 NoCaster = new(1_000_000f);

    readonly System.Collections.Generic.List<RenderTargetCube> cubes = [];
    readonly System.Collections.Generic.List<RenderTarget2D> flats = [];
    /// <summary>
    /// Lights are keyed by reference, so For must receive the same instance Draw saw, and two
    /// lights with equal values get separate maps.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<PointLighting, TextureCube> pointMaps
        = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    readonly System.Collections.Generic.Dictionary<SpotLighting, (Texture2D Map, Matrix ViewProjection)> spotMaps
        = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

    public TextureCube? For(PointLighting light) => pointMaps.GetValueOrDefault(light);

    public (Texture2D Map, Matrix ViewProjection)? For(SpotLighting light)
        => spotMaps.TryGetValue(light, out var map) ? map : null;

    public void Draw(GraphicsDevice device, FrameLights lit, BoundingFrustum view,
        System.Action<Matrix, RasterizerState> drawCasters)
    {
        pointMaps.Clear();
        spotMaps.Clear();
        var used = 0;
        var usedSpots = 0;
        foreach (var l in lit.Points)
        {
            // A light with a size of zero or less, or outside the view, gets no map, and For
            // returns null for it.
            if (l.ShadowMapSize <= 0 || !view.Intersects(new BoundingSphere(l.Position, l.Radius)))
            {
                continue;
            }
            var map = Take(cubes, ref used, l.ShadowMapSize,
                size => new RenderTargetCube(device, size, false,
                    SurfaceFormat.Single, DepthFormat.Depth24));
            var faces = LightShadowViews.PointFaces(l.Position, l.Radius);
            // The face index is cast to CubeMapFace, so the face list must follow that enum's
            // order.
            for (var face = 0; face < faces.Count; face++)
            {
                device.SetRenderTarget(map, (CubeMapFace)face);
                device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, NoCaster, 1f, 0);
                drawCasters(faces[face], RasterizerState.CullClockwise);
            }
            pointMaps[l] = map;
        }
        foreach (var l in lit.Spots)
        {
            if (l.ShadowMapSize <= 0
                || !view.Intersects(new BoundingSphere(l.Position, l.Range)))
            {
                continue;
            }
            var map = Take(flats, ref usedSpots, l.ShadowMapSize,
                size => new RenderTarget2D(device, size, size, false,
                    SurfaceFormat.Single, DepthFormat.Depth24));
            var viewProjection = LightShadowViews.Spot(l);
            device.SetRenderTarget(map);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, NoCaster, 1f, 0);
            drawCasters(viewProjection, RasterizerState.CullCounterClockwise);
            spotMaps[l] = (map, viewProjection);
        }
        // The back buffer is restored before unused maps are disposed.
        device.SetRenderTarget(null);
        Trim(cubes, used);
        Trim(flats, usedSpots);
    }

    // Releases the maps this pass did not use.
    static void Trim<T>(System.Collections.Generic.List<T> pool, int used)
        where T : Texture
    {
        // Counting down from the end means RemoveAt never shifts an index still to be visited.
        for (var i = pool.Count - 1; i >= used; i--)
        {
            pool[i].Dispose();
            pool.RemoveAt(i);
        }
    }

    // Reuses a same-size map not yet taken in this pass, else makes one.
    static T Take<T>(System.Collections.Generic.List<T> pool, ref int used, int size,
        System.Func<int, T> create) where T : Texture
    {
        // Searching from used means a map already taken this pass is never handed out twice. For
        // example, with pool sizes [512, 1024] and used 0, a 1024 request swaps to [1024, 512] and
        // returns index 0. A following 256 request adds a new map and swaps to [1024, 256, 512],
        // leaving 512 for Trim.
        var found = pool.FindIndex(used, t => Size(t) == size);
        if (found < 0)
        {
            pool.Add(create(size));
            found = pool.Count - 1;
        }
        (pool[used], pool[found]) = (pool[found], pool[used]);
        return pool[used++];
    }

    /// <summary>
    /// Any other texture type reports 0, which never matches, since Draw skips sizes of zero or
    /// less.
    /// </summary>
    static int Size(Texture texture)
        => texture is TextureCube c ? c.Size : (texture is Texture2D t ? t.Width : 0);

    public void Dispose()
    {
        foreach (var c in System.Linq.Enumerable.Concat<Texture>(cubes, flats))
        {
            c.Dispose();
        }
    }
}
