using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Screen;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Post-processing applied after the scene has been drawn: a colour filter, an optional transition fade and bloom.
/// </summary>
internal sealed class PostPass : IDisposable
{
    /// <summary>
    /// The multisample count of the filtered picture's target.
    /// </summary>
    public const int GuiSamples = 4;

    // Technique indices, in declaration order.
    private const int HorizontalBlur = 0;
    private const int VerticalBlur = 1;
    private const int Combine = 2;
    private const int DownSample = 3;

    private readonly GameEffect filter;
    private readonly GameEffect bloom;
    private readonly GameEffect? fade;

    /// <summary>
    /// Null until the first Draw; sized from the scene, except the bloom pair at the reduced bloom
    /// size.
    /// </summary>
    private RenderTarget2D? filtered;
    private RenderTarget2D? transitioned;
    private RenderTarget2D? bloomA;
    private RenderTarget2D? bloomB;

    /// <summary>
    /// Checks and keeps the effects. <paramref name="fade"/> is optional; without it no transition picture is drawn.
    /// </summary>
    public PostPass(GameEffect filter, GameEffect bloom, GameEffect? fade = null)
    {
        // DownSample is the highest technique index used, so the effect needs at least four
        // techniques; their order is not checked.
        if (bloom.Effect.Techniques.Count <= DownSample)
            throw new InvalidDataException("the bloom effect does not have the expected techniques");

        // These names must match the parameters set in Draw and Cover.
        EffectChecks.Require(filter, "SourceTexture0", "Brightness", "Contrast", "Saturation", "DestinationDimensions");
        EffectChecks.Require(bloom, "SourceTexture0", "SourceTexture1", "SourceDimensions", "Threshold",
            "Sigma", "Multiplier", "DestinationDimensions");
        if (fade is not null)
            EffectChecks.Require(fade, "SourceTexture0", "Color", "FadeAmount", "DestinationDimensions");

        this.filter = filter;
        this.bloom = bloom;
        this.fade = fade;
    }

    /// <summary>
    /// Every effect this pass draws with, so they can be reloaded together.
    /// </summary>
    public IEnumerable<GameEffect> Effects => fade is { } fad ? [this.filter, this.bloom, fad] : [this.filter, this.bloom];

    /// <summary>
    /// Whether a transition picture can be drawn.
    /// </summary>
    public bool DrawsTransitions => this.fade is not null;

    /// <summary>
    /// Order: filter, GUI, optional fade, threshold and shrink, horizontal then vertical blur, then
    /// combine to the back buffer. The targets follow the scene's size.
    /// </summary>
    public void Draw(GraphicsDevice device, FullscreenQuad quad, Texture2D scene, PostProcessing settings,
        Action<GraphicsDevice>? gui = null, TransitionPicture transition = default)
    {
        EnsureTargets(device, scene.Width, scene.Height);

        // The filter first, filtering the picture into its own target.
        device.SetRenderTarget(this.filtered);
        FnaEffectParameters values = new(this.filter.Effect);
        values.SetValue("SourceTexture0", scene);
        values.SetValue("Brightness", settings.Brightness);
        values.SetValue("Contrast", settings.Contrast);
        values.SetValue("Saturation", settings.Saturation);
        quad.Draw(device, this.filter, BlendState.Opaque);
        // The filtered target stays set, so the GUI callback draws into it; only the samplers are
        // cleared.
        Unbind(device);

        // The GUI is drawn onto the filtered picture, before the transition and the bloom.
        gui?.Invoke(device);

        // Bloom next, fed the filtered and transitioned picture.
        Texture2D picture = Cover(device, quad, this.filtered!, transition);

        FnaEffectParameters values2 = new(this.bloom.Effect);
        Vector2 small = new(this.bloomA!.Width, this.bloomA.Height);
        Vector2 changed = new(this.filtered!.Width, this.filtered.Height);
        Unbind(device);

        // Threshold the picture, shrinking it in the process.
        device.SetRenderTarget(this.bloomA);
        values2.SetValue("SourceTexture0", picture);
        values2.SetValue("SourceDimensions", changed);
        values2.SetValue("Threshold", settings.BloomThreshold);
        // Half a texel of the full-size picture; at 1280 wide that is -0.5/1280, about -0.00039.
        Pass(device, quad, DownSample, null, new Vector2(-.5f) / changed);
        Unbind(device);

        // Then blur it, horizontally and vertically.
        device.SetRenderTarget(this.bloomB);
        values2.SetValue("SourceTexture0", this.bloomA);
        values2.SetValue("Sigma", settings.BlurSigma);
        // Here the shift is in bloom-target texels, since both blurs read and write the small
        // targets.
        Pass(device, quad, HorizontalBlur, small, new Vector2(-.5f) / small);
        Unbind(device);

        device.SetRenderTarget(this.bloomA);
        values2.SetValue("SourceTexture0", this.bloomB);
        // The next Draw sets Threshold again before thresholding, so this zero does not carry
        // over.
        values2.SetValue("Threshold", 0f);
        Pass(device, quad, VerticalBlur, small, new Vector2(-.5f) / small);
        Unbind(device);

        // Then combine the scene with its bloom, out to the device.
        device.SetRenderTarget(null);
        values2.SetValue("SourceTexture0", picture);
        values2.SetValue("SourceTexture1", this.bloomA);
        values2.SetValue("Multiplier", settings.BloomMultiplier);
        // The source is the filtered or faded target at full size; bloomA holds the blurred
        // result.
        Pass(device, quad, Combine, null, null);

        Unbind(device);
    }

    /// <summary>
    /// The transition picture, fading when one in use, or <paramref name="picture"/> as it is.
    /// </summary>
    private Texture2D Cover(GraphicsDevice device, FullscreenQuad quad, RenderTarget2D picture, TransitionPicture transition)
    {
        // An amount at or below zero skips the fade; above one it acts as one after the clamp
        // below.
        if (this.fade is null || transition.Kind == TransitionKind.None || transition.Amount <= 0)
            return picture;

        device.SetRenderTarget(this.transitioned);

        FnaEffectParameters values = new(this.fade.Effect);
        values.SetValue("SourceTexture0", picture);
        // A cross-fade fades toward black; other kinds fade toward the colour's first three
        // components.
        values.SetValue("Color", transition.Kind == TransitionKind.CrossFade
            ? Vector3.Zero
            : new Vector3(transition.Colour.X, transition.Colour.Y, transition.Colour.Z));
        values.SetValue("FadeAmount", Math.Clamp(transition.Amount, 0f, 1f));
        quad.Draw(device, this.fade, BlendState.Opaque);

        Unbind(device);
        // The same target is reused on each call, so its contents last only until the next fade.
        return this.transitioned!;
    }

    private void Pass(GraphicsDevice device, FullscreenQuad quad, int technique, Vector2? destination, Vector2? uvShift)
    {
        // The technique stays selected on the bloom effect after this pass.
        this.bloom.Effect.CurrentTechnique = this.bloom.Effect.Techniques[technique];
        quad.Draw(device, this.bloom, BlendState.Opaque, null, destination, uvShift);
    }

    /// <summary>
    /// Detaches every render target from every sampler, since a target cannot be bound both as a texture and
    /// as a target to draw in.
    /// </summary>
    private static void Unbind(GraphicsDevice device)
    {
        // Clears slots 0 to 3; this class binds at most two textures at once.
        for (int i = 0; i < 4; i++)
            device.Textures[i] = null;
    }

    private void EnsureTargets(GraphicsDevice device, int width, int height)
    {
        // Only filtered's size is checked, since all four targets are made and freed together.
        if (this.filtered is { Width: var w, Height: var h } && w == width && h == height)
            return;

        DisposeTargets();

        (int smallWidth, int smallHeight) = PostProcessing.BloomSize(width, height);

        // The filtered picture, multisampled.
        this.filtered = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None,
            GuiSamples, RenderTargetUsage.DiscardContents);

        // The fade's own target, only made when there is a fade.
        this.transitioned = this.fade is null
            ? null
            : new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);

        // The bloom targets, at the reduced bloom size.
        this.bloomA = new RenderTarget2D(device, smallWidth, smallHeight, false, SurfaceFormat.Color, DepthFormat.None);
        this.bloomB = new RenderTarget2D(device, smallWidth, smallHeight, false, SurfaceFormat.Color, DepthFormat.None);
    }

    private void DisposeTargets()
    {
        this.filtered?.Dispose();
        this.transitioned?.Dispose();
        this.bloomA?.Dispose();
        this.bloomB?.Dispose();
        // Nulling lets Dispose run twice harmlessly and makes the next EnsureTargets rebuild.
        this.filtered = null;
        this.transitioned = null;
        this.bloomA = null;
        this.bloomB = null;
    }

    /// <summary>
    /// Only the targets this class made are disposed; the effects are left to their owner.
    /// </summary>
    public void Dispose() => DisposeTargets();
}
