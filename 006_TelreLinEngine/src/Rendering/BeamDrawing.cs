/*
 * Draws live beams in one of two ways, chosen per beam by whether any row bits are set. A beam
 * with no rows goes to DrawArcane. It loads the shared arcane parameters once, then redraws the
 * 512-vertex strip for a center vortex and once for each ring from Rings. A beam with rows goes to
 * DrawRows. It builds a camera-facing world from RowPlace and draws two crossed quads for each set
 * bit, in the order of Rows. The constructor checks both effects and fills the two vertex buffers,
 * and Dispose releases those buffers.
 */
namespace TelreLin.Engine.Rendering;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders live beams: the arcane strip (swirling crossing vortex and sibling rings)
/// and the rows (start glow, then two crossed textured quads per element row).
/// </summary>
public sealed class BeamDrawing : IDisposable
{
    /// <summary>Strip vertices/primitive count of the beam mesh.</summary>
    public const int StripVertices = 512;
    /// <summary>
    /// A triangle strip of N vertices forms N - 2 triangles, so 512 vertices give 510.
    /// </summary>
    public const int StripPrimitives = 510;
    /// <summary>Sheet row of the spinning vortex.</summary>
    public const float ArcaneRow = 0.5f;

    /// <summary>Per-frame arcane parameters (the .fx globals, per ring or row).</summary>
    public readonly record struct Ring(float Time, bool Clockwise, float WaveScale,
        float MinRadius, float MaxRadius, float RayRadius);

    /// <summary>Rows in alpha order: start glow then Lightning, Fire, Ice, Healing, Shield.</summary>
    public static readonly IReadOnlyList<(BeamRows Bit, float Row)> Rows =
    [
        (BeamRows.StartGlow, 0.0f),
        (BeamRows.Lightning, 0.125f),
        (BeamRows.Fire, 0.25f),
        (BeamRows.Ice, 0.375f),
        (BeamRows.Healing, 0.75f),
        (BeamRows.Shield, 0.875f),
    ];

    /// <summary>
    /// The vertex is 16 bytes: a float tagged Position at offset 0, a float tagged Normal at 4 and
    /// a Vector2 at 8. This matches the four floats per vertex that Strip writes.
    /// </summary>
    private static readonly VertexDeclaration StripLayout = new(
        new VertexElement(0, VertexElementFormat.Single, VertexElementUsage.Position, 0),
        new VertexElement(4, VertexElementFormat.Single, VertexElementUsage.Normal, 0),
        new VertexElement(8, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    // Additive blending weighted by source alpha.
    private static readonly BlendState Adding = new()
    {
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.SourceAlpha,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// The arcane effect draws pure beams and the additive effect draws rows; both use the same
    /// sheet texture.
    /// </summary>
    private readonly GameEffect arcane;
    private readonly GameEffect additive;
    private readonly Texture2D sheet;
    private readonly VertexBuffer strip;
    private readonly VertexBuffer quad;

    public BeamDrawing(GraphicsDevice device, GameEffect arcane, GameEffect additive, Texture2D sheet)
    {
        ArgumentNullException.ThrowIfNull(device);
        this.arcane = arcane ?? throw new ArgumentNullException(nameof(arcane));
        this.additive = additive ?? throw new ArgumentNullException(nameof(additive));
        this.sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
        // Checking here lets DrawArcane later fetch the technique with a null-forgiving lookup.
        if (arcane.Effect.Techniques["Beam"] is null)
        {
            throw new InvalidDataException("ArcaneEffect has no Beam technique");
        }
        // These names must match the strings that DrawArcane and DrawStrip pass to SetValue,
        // spelling included.
        EffectChecks.Require(arcane, "Origin", "Direction", "Length", "ColorCenter", "ColorEdge",
            "Cut", "Alpha", "StartLength", "Dropoff", "Texture", "TextureScale",
            "Time", "Clockwice", "WaveScale", "MinRadius", "MaxRadius", "RayRadius");
        EffectChecks.Require(additive, "World", "TextureScale", "TextureOffset",
            "ColorTint", "VertexColorEnabled", "TextureEnabled", "Texture");

        strip = new VertexBuffer(device, StripLayout, StripVertices, BufferUsage.WriteOnly);
        // If a later step throws, the strip buffer is disposed before the exception is rethrown.
        try
        {
            strip.SetData(Strip());
            quad = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, 4, BufferUsage.WriteOnly);
            quad.SetData(Quad());
        }
        catch
        {
            strip.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The beam mesh: 256 samples × 2 sides, each vertex holding
    /// (Pow(n/255, 2), ±1, n/8, side 0 ? 0.5 : 0.625).
    /// </summary>
    public static float[] Strip()
    {
        var data = new float[StripVertices * 4];
        for (var n = 0; n < StripVertices / 2; n++)
        {
            // s rises from 0 at n = 0 to 1 at n = 255 along a squared curve, so samples crowd near
            // the start; n = 128 gives about 0.252.
            var s = MathF.Pow(n / 255f, 2f);
            for (var side = 0; side < 2; side++)
            {
                // Each sample's two side vertices sit next to each other, four floats apiece; n =
                // 3 with side 1 starts at (3*2+1)*4 = 28.
                var i = (n * 2 + side) * 4;
                data[i] = s;
                data[i + 1] = side == 0 ? 1f : -1f;
                data[i + 2] = n / 8f;
                data[i + 3] = side == 0 ? 0.5f : 0.625f;
            }
        }

        return data;
    }

    /// <summary>The row quad: four corners spanning one sheet row.</summary>
    public static VertexPositionColorTexture[] Quad() =>
    [
        new(new Vector3(-1, 1, 0), Color.White, new Vector2(1, 0)),
        new(new Vector3(1, 1, 0), Color.White, new Vector2(1, 0.125f)),
        new(new Vector3(-1, 0, 0), Color.White, new Vector2(0, 0)),
        new(new Vector3(1, 0, 0), Color.White, new Vector2(0, 0.125f)),
    ];

    /// <summary>The sibling arcane rings of a beam: each step grows a factor sqrt(k)
    /// (k from 0.5 up by 0.25) that scales time, wave and radii and divides the ray
    /// radius; rings alternate their turning direction.</summary>
    public static IEnumerable<Ring> Rings(BeamPicture beam)
    {
        // The factor is sqrt(0.5) ≈ 0.707 for ring 0, sqrt(0.75) ≈ 0.866 for ring 1 and 1.0 for
        // ring 2. Ring 0 of a non-branch beam gets MaxRadius ≈ 0.884 and RayRadius ≈ 0.141, and
        // its Time is offset by 5 before scaling. A Rings count of zero or less yields nothing.
        var sqrt = 0.5f;
        for (var outer = 0; outer < beam.Rings; outer++)
        {
            var factor = MathF.Sqrt(sqrt);
            yield return new Ring(
                (beam.Time + sqrt * 10f) * factor,
                outer % 2 == 0,
                4f * factor,
                0.15f * factor,
                (beam.Branch ? 0.15f : 1.25f) * factor,
                0.1f / factor);
            sqrt += 0.25f;
        }
    }

    /// <summary>
    /// A row's world: the constrained billboard about the travel axis (so the quad
    /// turns to the camera) with its Y axis scaled by the beam length.
    /// </summary>
    public static Matrix RowPlace(BeamPicture beam, Vector3 camera, Vector3 cameraForward)
    {
        // The billboard turns about beam.Direction toward the camera, and the camera forward
        // vector is passed for the case where the camera lies near that axis.
        var place = Matrix.CreateConstrainedBillboard(
            beam.Origin, camera, beam.Direction, new Vector3?(cameraForward), null);
        // Row 2 of the matrix is the local Y axis, which is the rotate axis. The quad spans Y from
        // 0 to 1, so scaling this row stretches the quad from Origin out to Length along the
        // direction.
        place.M21 *= beam.Length;
        place.M22 *= beam.Length;
        place.M23 *= beam.Length;
        return place;
    }

    /// <summary>Draws the arcane strip (pure beams) or the rows, in row order:
    /// start glow, Lightning, Fire, Ice, Healing, Shield.</summary>
    public void Draw(GraphicsDevice device, IReadOnlyList<BeamPicture> beams, GlobalEffectValues globals)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(beams);
        ArgumentNullException.ThrowIfNull(globals);
        // An empty list returns before any device state is changed.
        if (beams.Count == 0)
        {
            return;
        }

        // Beams are tested against depth but write none. Culling is off because billboards and the
        // strip may face either way.
        device.DepthStencilState = DepthStencilState.DepthRead;
        device.RasterizerState = RasterizerState.CullNone;
        // Inverting the view matrix gives the camera's world matrix, and its Forward is the
        // direction the camera looks.
        var cameraForward = Matrix.Invert(globals.View).Forward;
        foreach (var beam in beams)
        {
            if (beam.Rows == 0)
            {
                DrawArcane(device, beam);
            }
            else
            {
                DrawRows(device, beam, globals.CameraPosition, cameraForward);
            }
        }
    }

    private void DrawArcane(GraphicsDevice device, BeamPicture beam)
    {
        // Blend state and vertex buffer are set for each beam, because DrawRows leaves different
        // ones bound.
        device.BlendState = Adding;
        device.SetVertexBuffer(strip);
        arcane.Effect.CurrentTechnique = arcane.Effect.Techniques["Beam"]!;
        // Values set here stay on the effect for every ring; DrawStrip changes only the per-ring
        // values.
        var parameters = new FnaEffectParameters(arcane.Effect);
        parameters.SetValue("Origin", beam.Origin);
        parameters.SetValue("Direction", beam.Direction);
        parameters.SetValue("Length", beam.Length);
        // The center gets two thirds of the beam colour and the edge gets one third.
        parameters.SetValue("ColorCenter", beam.Colour * 0.666f);
        parameters.SetValue("ColorEdge", beam.Colour * 0.333f);
        parameters.SetValue("Cut", 0f);
        parameters.SetValue("Alpha", 1f);
        parameters.SetValue("StartLength", 4f);
        parameters.SetValue("Dropoff", 0.666f);
        parameters.SetValue("Texture", sheet);
        parameters.SetValue("TextureScale", 0.1f);
        // The center vortex, then the sibling rings.
        DrawStrip(device, parameters, new Ring(beam.Time, true, 0f, 0f, 0f, 0.333f));
        // The center vortex has zero wave and radii and a ray radius of 0.333; the sibling rings
        // follow it.
        foreach (var ring in Rings(beam))
        {
            DrawStrip(device, parameters, ring);
        }
    }

    private void DrawStrip(GraphicsDevice device, FnaEffectParameters parameters, Ring ring)
    {
        parameters.SetValue("Time", ring.Time);
        parameters.SetValue("Clockwice", ring.Clockwise);
        parameters.SetValue("WaveScale", ring.WaveScale);
        parameters.SetValue("MinRadius", ring.MinRadius);
        parameters.SetValue("MaxRadius", ring.MaxRadius);
        parameters.SetValue("RayRadius", ring.RayRadius);
        // Parameters are set before each pass's Apply so that the draw picks them up.
        foreach (var pass in arcane.Effect.CurrentTechnique!.Passes)
        {
            pass.Apply();
            device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, StripPrimitives);
        }
    }

    private void DrawRows(GraphicsDevice device, BeamPicture beam,
        Vector3 camera, Vector3 cameraForward)
    {
        // Rows use the renderer's shared additive blend, not the local Adding state.
        device.BlendState = DeferredRenderer.AdditiveBlend;
        device.SetVertexBuffer(quad);
        var place = RowPlace(beam, camera, cameraForward);
        // The cross-quad: the same place, narrowed to two thirds.
        var cross = place;
        // Row 1 is the quad's X axis. Scaling it narrows the cross quad to two thirds of the
        // width, while its length and placement stay unchanged.
        cross.M11 = place.M11 * 0.666f;
        cross.M12 = place.M12 * 0.666f;
        cross.M13 = place.M13 * 0.666f;
        var parameters = new FnaEffectParameters(additive.Effect);
        parameters.SetValue("VertexColorEnabled", false);
        parameters.SetValue("TextureEnabled", true);
        parameters.SetValue("Texture", sheet);
        // Draw order follows Rows, and bits not set on this beam are skipped.
        foreach (var (bit, row) in Rows)
        {
            if ((beam.Rows & bit) == 0)
            {
                continue;
            }
            // Lightning is tinted (1.5, 1, 2); every other row is doubled white.
            parameters.SetValue("ColorTint",
                bit == BeamRows.Lightning ? new Vector4(1.5f, 1f, 2f, 1f) : new Vector4(2f, 2f, 2f, 1f));
            // The offset moves backward over time; at Time = 10 it is -0.5.
            var scroll = beam.Time * -0.05f;
            // The X texture scale grows with length; a length of 30 gives about 0.999.
            DrawQuad(device, parameters, place, new Vector2(beam.Length * 0.0333f, 1f),
                new Vector2(scroll, row));
            // The cross quad negates the Y scale and moves its offset one row height (0.125)
            // further. Its scroll uses a fixed rate and phase so it moves differently from the
            // main quad.
            DrawQuad(device, parameters, cross, new Vector2(beam.Length * 0.0333f, -1f),
                new Vector2(scroll * 1.3256675f + 0.3546517f, row + 0.125f));
        }
    }

    private void DrawQuad(GraphicsDevice device, FnaEffectParameters parameters,
        Matrix world, Vector2 scale, Vector2 offset)
    {
        parameters.SetValue("World", world);
        parameters.SetValue("TextureScale", scale);
        parameters.SetValue("TextureOffset", offset);
        foreach (var pass in additive.Effect.CurrentTechnique!.Passes)
        {
            pass.Apply();
            // Four strip vertices make two triangles.
            device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
    }

    /// <summary>
    /// Only the two buffers created here are released; the effects and the sheet stay with the
    /// caller.
    /// </summary>
    public void Dispose()
    {
        strip.Dispose();
        quad.Dispose();
    }
}
