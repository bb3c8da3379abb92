/*
 * Draws each bubble picture additively over the lit frame with one shared effect and noise
 * texture. Draw first sets the state shared by every bubble: blend, read-only depth, noise map,
 * texture scale and bloat. It then fills per-bubble parameters in turn: a reused bone palette,
 * colour, three texture offsets and the three projection matrices from Projections. A bubble's
 * mesh is found by asset name through the caller's lookup. The first batch whose material is
 * skinned basic-effect content is drawn, and bubbles with no such batch are skipped. The
 * constructor checks up front that the effect exposes every parameter Draw sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.XnAnimation;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Draws the BubbleShield: a skinned mesh that samples the noise map through three projections,
/// each with its own texture offset.
/// </summary>
public sealed class BubbleDrawing
{
    /// <summary>How far the sheet is pushed out along its normal.</summary>
    public const float Bloat = 0.075f;

    private readonly GameEffect effect;
    private readonly Texture2D noise;
    /// <summary>
    /// Starts empty and is kept across Draw calls; it is reallocated only when its length differs
    /// from the effect's Bones element count.
    /// </summary>
    private Matrix[] palette;

    public BubbleDrawing(GameEffect effect, Texture2D noise)
    {
        this.effect = Checked(effect);
        this.noise = noise ?? throw new ArgumentNullException(nameof(noise));
        palette = Array.Empty<Matrix>();
    }

    private static GameEffect Checked(GameEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Running in the constructor, this makes a missing parameter fail at construction rather
        // than during a draw.
        EffectChecks.Require(effect,
            "ProjectionMap", "Bones", "Color", "TextureScale",
            "TextureOffset0", "TextureOffset1", "TextureOffset2",
            "ProjectionMapMatrix0", "ProjectionMapMatrix1", "ProjectionMapMatrix2", "Bloat");
        return effect;
    }

    /// <summary>
    /// The projections of a bubble at <paramref name="position"/> facing horizontally along
    /// <paramref name="facing"/>: the caster's frame and two turns of it, in 120 degree steps.
    /// </summary>
    public static Matrix[] Projections(Vector3 position, Vector3 facing)
    {
        // Dropping Y keeps the frames turning about the vertical only; a zero or purely vertical
        // facing falls back to Vector3.Forward.
        facing.Y = 0f;
        Vector3 direction = facing.LengthSquared() > 1e-12f ? Vector3.Normalize(facing) : Vector3.Forward;
        Matrix look = Matrix.CreateLookAt(position, position + direction, Vector3.Up);
        // Each turn multiplies a further 120 degree Y rotation after the view, so the three frames
        // are at 0, 120 and 240 degrees.
        Matrix turned = look * Matrix.CreateRotationY(2f * MathF.PI / 3f);
        return [look, turned, turned * Matrix.CreateRotationY(2f * MathF.PI / 3f)];
    }

    /// <summary>Draws every bubble additively over the lit frame.</summary>
    public void Draw(GraphicsDevice device, IReadOnlyList<BubblePicture> bubbles, Func<string, GpuLevel?> modelOf)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(bubbles);
        ArgumentNullException.ThrowIfNull(modelOf);
        // Returns before any device state is changed.
        if (bubbles.Count == 0)
        {
            return;
        }

        device.BlendState = DeferredRenderer.AdditiveBlend;
        device.DepthStencilState = DepthStencilState.DepthRead;
        FnaEffectParameters parameters = new(effect.Effect);
        EffectParameter bones = effect.Effect.Parameters["Bones"];
        if (palette.Length != bones.Elements.Count)
        {
            palette = new Matrix[bones.Elements.Count];
        }

        parameters.SetValue("ProjectionMap", noise);
        parameters.SetValue("TextureScale", new Vector2(0.5f));
        parameters.SetValue("Bloat", Bloat);

        foreach (BubblePicture bubble in bubbles)
        {
            GpuBatch? batch = modelOf(bubble.Asset)?.Batches
                .FirstOrDefault(b => b.Material is SkinnedModelBasicEffectContent);
            if (batch is null)
            {
                continue;
            }

            // Bones past the bubble's own count become identity, and extra bubble bones are
            // dropped: with a palette of 4 and 2 bubble bones, entries 2 and 3 are identity.
            for (int i = 0; i < palette.Length; i++)
            {
                palette[i] = i < bubble.Bones.Length ? bubble.Bones[i] : Matrix.Identity;
            }

            bones.SetValue(palette);
            // The RGB parts above 1 brighten the additive result, and brightness rides in alpha.
            parameters.SetValue("Color", new Vector4(2f, 1.5f, 1f, bubble.Brightness));
            parameters.SetValue("TextureOffset0", bubble.Noise0);
            parameters.SetValue("TextureOffset1", bubble.Noise1);
            parameters.SetValue("TextureOffset2", bubble.Noise2);
            Matrix[] projections = Projections(bubble.Position, bubble.Facing);
            for (int i = 0; i < projections.Length; i++)
            {
                parameters.SetValue($"ProjectionMapMatrix{i}", projections[i]);
            }

            device.SetVertexBuffer(batch.Vertices);
            device.Indices = batch.Indices;
            foreach (EffectPass pass in effect.Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Culling is off so both faces of the sheet are drawn.
                device.RasterizerState = RasterizerState.CullNone;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                    batch.VertexCount, batch.StartIndex, batch.PrimitiveCount);
            }
        }
    }
}
