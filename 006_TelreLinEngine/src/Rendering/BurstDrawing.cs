using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Draws the presentation of <see cref="BurstPicture"/>: the Burst spell's zigzag beams and its impact rings, additively over the lit frame.
/// </summary>
public sealed class BurstDrawing : IDisposable
{
    /// <summary>The forms a burst's beam alternates between.</summary>
    public const int Shapes = 16;

    /// <summary>The vertex pairs in each form.</summary>
    public const int Pairs = 17;

    /// <summary>The most primitives a beam draws.</summary>
    public const int MaxPrimitives = 32;

    private readonly GameEffect additive;
    private readonly Texture2D beams;
    private readonly Texture2D disc;
    private readonly VertexBuffer bolts;
    private readonly VertexBuffer square;

    /// <summary>
    /// Builds the beam and ring geometry once.
    /// </summary>
    /// <param name="device">The graphics device the vertex data is created for.</param>
    /// <param name="additive">The effect both are drawn with: its vertex colour and texture toggles, and its ColorTint.</param>
    /// <param name="beams">The beam texture.</param>
    /// <param name="disc">The disc texture's eight bands.</param>
    public BurstDrawing(GraphicsDevice device, GameEffect additive, Texture2D beams, Texture2D disc)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(additive);
        ArgumentNullException.ThrowIfNull(beams);
        ArgumentNullException.ThrowIfNull(disc);
        this.additive = additive;
        this.beams = beams;
        this.disc = disc;

        // The forms' strips lie back to back: 16 forms of 17 pairs make 544 vertices, and each
        // form starts at vertex shape * 34.
        bolts = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration,
            Shapes * Pairs * 2, BufferUsage.WriteOnly);
        try
        {
            bolts.SetData(Enumerable.Range(0, Shapes).SelectMany(Zigzag).ToArray());
            square = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, 4, BufferUsage.WriteOnly);
            square.SetData(Square());
        }
        catch
        {
            // The buffer is released here if filling fails, since a throwing constructor never
            // hands it out to be disposed.
            bolts.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One form's vertices, drawn as a triangle strip: <see cref="Pairs"/> sections two units apart along -z,
    /// each after the first shifted sideways at random, seeded by the shape.
    /// </summary>
    public static VertexPositionColorTexture[] Zigzag(int shape)
    {
        // Seeded by the shape, so a form comes out the same every time it is built.
        var random = new Random(shape);
        // Starts U at one of eight steps of 1/8, so the forms don't all show the same stretch of
        // the beam texture.
        float offset = random.Next(8) * (1f / 8);
        VertexPositionColorTexture[] strip = new VertexPositionColorTexture[Pairs * 2];
        for (int section = 0; section < Pairs; section++)
        {
            // The first section stays centred so the beam starts exactly at its origin. Later
            // sections shift by up to 0.75 either way.
            float across = section == 0 ? 0f : (random.NextSingle() * 2 - 1) * 0.75f;
            for (int edge = 0; edge < 2; edge++)
            {
                // The two edges sit one unit apart, at x = 0.5 - across and -0.5 - across. U
                // advances 1/8 per section, and V spans 3/8 to 4/8, one band of the texture.
                strip[section * 2 + edge] = new VertexPositionColorTexture(
                    new Vector3(-(edge - 0.5f + across), 0f, -2 * section), Color.White,
                    new Vector2(section * (1f / 8) + offset, (3f + edge) / 8));
            }
        }

        return strip;
    }

    /// <summary>How many primitives a beam draws: every two units of its length.</summary>
    public static int Primitives(float length)
    {
        // NaN, infinite, zero and negative lengths draw nothing.
        if (!float.IsFinite(length) || !(length > 0f))
        {
            return 0;
        }

        // Half the length, rounded, gives whole sections of two triangles each. A length of 7
        // gives 4 sections and 8 primitives. The cap of 32 is all 16 sections of a 34-vertex
        // strip.
        return (int)MathF.Min(MathF.Floor(length / 2 + 0.5f) * 2, MaxPrimitives);
    }

    /// <summary>
    /// The world a beam's form is drawn through: from the shot's start along its direction, turned towards the eye,
    /// its sections stretched to cover its length.
    /// </summary>
    public static Matrix BoltPlace(BoltPicture bolt, Vector3 eye)
    {
        Vector3 along = bolt.To - bolt.From;
        float length = along.Length();
        int primitives = Primitives(length);
        Vector3 direction = along / length;
        // The width axis is perpendicular to both the beam and the line to the eye, so the flat
        // strip turns its face towards the camera.
        Vector3 toward = Vector3.Cross(direction, eye - bolt.From);
        // When the eye lies on the beam's line, a slightly tilted up is used instead, so even a
        // vertical beam gets a non-zero cross product.
        toward = toward.LengthSquared() > 1e-12f ? Vector3.Normalize(toward)
            : Vector3.Normalize(Vector3.Cross(direction, Vector3.Up + Vector3.Right * 0.01f));
        Vector3 side = Vector3.Normalize(Vector3.Cross(toward, direction));
        Matrix place = Matrix.Identity;
        place.Right = toward;
        place.Up = side;
        // Forward is -Z, where the form's sections run, so they follow the beam.
        place.Forward = direction;
        place.Translation = bolt.From;
        // The drawn sections span as many model units as there are primitives, and scaling by
        // length / primitives fits them to the beam. A length of 7 draws 8 primitives over 8
        // units, scaled by 0.875.
        return Matrix.CreateScale(1f, 1f, length / primitives) * place;
    }

    /// <summary>A unit square lying flat, its texture V running along the board.</summary>
    public static VertexPositionColorTexture[] Square() => [
        new(new Vector3(-1, 0, -1), Color.White, new Vector2(0, 0)),
        new(new Vector3( 1, 0, -1), Color.White, new Vector2(1, 0)),
        new(new Vector3(-1, 0,  1), Color.White, new Vector2(0, 1)),
        new(new Vector3( 1, 0,  1), Color.White, new Vector2(1, 1)),
    ];

    /// <summary>
    /// Draws every picture additively over the lit frame, the beams in the shot's colour and the rings untinted.
    /// </summary>
    /// <param name="eye">The camera's position: a beam faces it.</param>
    public void Draw(GraphicsDevice device, IReadOnlyList<BoltPicture> bolts,
        IReadOnlyList<DiscPicture> discs, Vector3 eye)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(bolts);
        ArgumentNullException.ThrowIfNull(discs);
        // Returning before any state is set leaves the device untouched when there is nothing to
        // draw.
        if (bolts.Count == 0 && discs.Count == 0)
        {
            return;
        }

        device.BlendState = DeferredRenderer.AdditiveBlend;
        device.DepthStencilState = DepthStencilState.DepthRead;
        device.RasterizerState = RasterizerState.CullNone;
        FnaEffectParameters parameters = new(additive.Effect);
        parameters.SetValue("VertexColorEnabled", false);
        parameters.SetValue("TextureEnabled", true);
        parameters.SetValue("TextureScale", Vector2.One);
        parameters.SetValue("TextureOffset", Vector2.Zero);
        parameters.SetValue("Texture", beams);

        device.SetVertexBuffer(this.bolts);
        foreach (BoltPicture bolt in bolts)
        {
            int primitives = Primitives(Vector3.Distance(bolt.From, bolt.To));
            // The negated comparison also skips a NaN brightness.
            if (primitives <= 0 || !(bolt.Brightness > 0f))
            {
                continue;
            }

            parameters.SetValue("World", BoltPlace(bolt, eye));
            parameters.SetValue("ColorTint", new Vector4(bolt.Colour * 2, bolt.Brightness));
            // The double modulo keeps negative shapes in range: -1 becomes form 15, starting at
            // vertex 510.
            Apply(device, primitives, ((bolt.Shape % Shapes + Shapes) % Shapes) * Pairs * 2);
        }

        parameters.SetValue("Texture", disc);
        // The square's V from 0 to 1 covers one eighth of the disc texture, and the offset picks
        // which band.
        parameters.SetValue("TextureScale", new Vector2(1, 1 / 8f));
        device.SetVertexBuffer(square);
        foreach (DiscPicture ring in discs.Where(d => d.Alpha > 0 && d.Radius > 0))
        {
            parameters.SetValue("ColorTint", new Vector4(Vector3.One, ring.Alpha * 0.5f));
            for (int band = 0; band < DiscBands.Length; band++)
            {
                // Each bit selects one band. Bits at or past DiscBands.Length are never read, and
                // several bits share offset 0.
                if ((ring.Elements & (1 << band)) == 0)
                {
                    continue;
                }

                parameters.SetValue("TextureOffset", new Vector2(0, DiscBands[band]));
                // Each band is drawn twice: at full size turning one way, and at 90% turning the
                // other.
                foreach ((float size, float turn) in new[] { (1f, ring.Turn), (0.9f, -ring.Turn) })
                {
                    parameters.SetValue("World",
                        Matrix.CreateScale(ring.Radius * size) * Matrix.CreateRotationY(turn)
                        * Matrix.CreateTranslation(ring.Centre));
                    // The two triangles of the four-vertex strip make the square.
                    Apply(device, 2, 0);
                }
            }
        }
    }

    private void Apply(GraphicsDevice device, int primitives, int start)
    {
        foreach (EffectPass pass in additive.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawPrimitives(PrimitiveType.TriangleStrip, start, primitives);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        bolts.Dispose();
        square.Dispose();
    }

    /// <summary>The disc texture's V offset for each element bit.</summary>
    public static readonly float[] DiscBands = [
        0f, 0f, 0.125f, 0.25f, 0.375f, 0.5f, 0.625f, 0f, 0f, 0.75f, 0.875f,
    ];
}

/// <summary>
/// A capsule-shaped light: its segment, its radius, and the diffuse and ambient colour it adds.
/// </summary>
public readonly record struct CapsuleLighting(Vector3 Start, Vector3 End, float Radius, Vector3 Diffuse, Vector3 Ambient)
{
    /// <summary>
    /// The world-space transform of the capsule segment.
    /// </summary>
    /// <remarks>
    /// The inverse of a look-at from the segment's midpoint towards <see cref="End"/>; a vertical segment uses
    /// <see cref="Vector3.Backward"/> as its up. A zero-length segment is a translation to its midpoint.
    /// </remarks>
    public Matrix World
    {
        get
        {
            Vector3 mid = (Start + End) / 2;
            Vector3 dir = End - Start;
            if (dir.LengthSquared() < 1e-12f)
            {
                return Matrix.CreateTranslation(mid);
            }

            // A segment within about 1e-4 of vertical has a near-zero cross product with Up, which
            // would leave the look-at without a side axis, so Backward is used as up instead.
            Vector3 axis = Vector3.Cross(Vector3.Normalize(dir), Vector3.Up).LengthSquared() < 1e-8f ? Vector3.Backward : Vector3.Up;
            return Matrix.Invert(Matrix.CreateLookAt(mid, End, axis));
        }
    }
}
