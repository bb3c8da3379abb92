using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xna;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The spell passes: additive beams and bursts, capsule lights, shields and shield bubbles, with
/// the textures and effects they draw through.
/// </summary>
public sealed class SpellPass : IDisposable
{
    /// <summary>
    /// <para><b>BeamSheet</b></para>
    /// <para>
    /// The texture sheet the beams and bursts draw from.
    /// </para>
    /// </summary>
    public const string BeamSheet = "EffectTextures/Beams";

    /// <summary>
    /// <para><b>DiscSheet</b></para>
    /// <para>
    /// The texture sheet of the bursts' discs.
    /// </para>
    /// </summary>
    public const string DiscSheet = "EffectTextures/ArcaneDisc";

    /// <summary>
    /// <para><b>ShieldNoise</b></para>
    /// <para>
    /// The noise texture the shields and the bubbles draw with.
    /// </para>
    /// </summary>
    public const string ShieldNoise = "EffectTextures/shield";

    /// <summary>
    /// The order is BeamSheet, DiscSheet, ShieldNoise. Build hands these out by position, so
    /// textures[0] to textures[2] depend on it.
    /// </summary>
    private readonly Texture2D[] sheets;
    private SpellPass (CapsuleLights capsules, BeamDrawing beams, BurstDrawing bursts,
        ShieldDrawing shields, BubbleDrawing bubbles, Texture2D[] sheets,
        GameEffect arcane, GameEffect shield, GameEffect bubble)
    {
        this.Capsules = capsules;
        this.Beams = beams;
        this.Bursts = bursts;
        this.Shields = shields;
        this.Bubbles = bubbles;
        this.sheets = sheets;
        this.Arcane = arcane;
        this.Shield = shield;
        this.Bubble = bubble;
    }

    /// <summary>
    /// <para><b>Capsules</b></para>
    /// <para>
    /// The capsule lights and the model they draw.
    /// </para>
    /// </summary>
    public CapsuleLights Capsules { get; }

    /// <summary>
    /// The additive beams.
    /// </summary>
    public BeamDrawing Beams { get; }

    /// <summary>
    /// The additive bolts and discs.
    /// </summary>
    public BurstDrawing Bursts { get; }

    /// <summary>
    /// The shields' walls and spheres.
    /// </summary>
    public ShieldDrawing Shields { get; }

    /// <summary>
    /// The shield bubbles (<see cref="BubbleDrawing"/>).
    /// </summary>
    public BubbleDrawing Bubbles { get; }

    /// <summary>
    /// The <c>ShieldEffect</c> instance <see cref="Shields"/> draws through.
    /// </summary>
    private GameEffect Shield { get; }

    /// <summary>
    /// The <c>SkinnedShieldEffect</c> instance <see cref="Bubbles"/> draws through.
    /// </summary>
    private GameEffect Bubble { get; }

    /// <summary>
    /// The <c>ArcaneEffect</c> instance <see cref="Beams"/> draws through.
    /// </summary>
    private GameEffect Arcane { get; }

    /// <summary>
    /// Every <see cref="GameEffect"/> this loaded.
    /// </summary>
    public IEnumerable<GameEffect> Effects => new[] { Arcane, Capsules.Effect, Shield, Bubble };

    /// <summary>
    /// Load the texture sheets, the capsule model and the four effects, then create the GPU
    /// resources on <paramref name="gpu"/>. Effects already loaded are released if a step fails.
    /// </summary>
    public static async Task<SpellPass> Load (ShaderLibrary shaders, RenderQueue<GraphicsDevice> gpu,
        TelreLin.Content.ContentLoader loader, GameEffect additive)
    {
        ArgumentNullException.ThrowIfNull (shaders);
        ArgumentNullException.ThrowIfNull (gpu);
        ArgumentNullException.ThrowIfNull (loader);
        ArgumentNullException.ThrowIfNull (additive);
        // Content is read and type-checked before any shader starts loading, so a failure here has
        // nothing to release.
        Texture2DContent[] sheets = new[] { BeamSheet, DiscSheet, ShieldNoise }
            .Select (path => loader.LoadUncached (path).Root as Texture2DContent
                ?? throw new InvalidDataException (path + " is not a picture"))
            .ToArray();
        ModelContent capsule = loader.LoadUncached ("models/effects/Capsule").Root as ModelContent
            ?? throw new InvalidDataException ("models/effects/Capsule is not a model");
        // The array order fixes which result is arcane, light, shield and bubble below.
        Task<GameEffect>[] loading =
        {
            shaders.Load ("ArcaneEffect"), shaders.Load ("CapsuleLight"),
            shaders.Load ("ShieldEffect"), shaders.Load ("SkinnedShieldEffect"),
        };
        try
        {
            // WhenAll waits for every load even when one fails, so Release sees each effect that
            // did load.
            await Task.WhenAll (loading).ConfigureAwait (false);
        }
        catch
        {
            Release (gpu, loading);
            throw;
        }
        // Result is used only after WhenAll has succeeded, so none of these reads blocks or
        // throws.
        GameEffect arcane = loading[0].Result;
        GameEffect light = loading[1].Result;
        GameEffect shield = loading[2].Result;
        GameEffect bubble = loading[3].Result;
        try
        {
            // Build runs on the render queue with its device. If it throws, the four loaded
            // effects are released here because Build does not own them.
            return await gpu.Enqueue (device => Build (device, arcane, light, shield, bubble, additive, sheets, capsule)).ConfigureAwait (false);
        }
        catch
        {
            Release (gpu, loading);
            throw;
        }
    }

    private static SpellPass Build (GraphicsDevice device, GameEffect arcane, GameEffect light,
        GameEffect shield, GameEffect bubble, GameEffect additive, Texture2DContent[] sheets, ModelContent capsule)
    {
        List<Texture2D> textures = new();
        CapsuleLights? capsules = null;
        BeamDrawing? beams = null;
        BurstDrawing? bursts = null;
        ShieldDrawing? shields = null;
        try
        {
            // The catch disposes in reverse order of creation. The sheets belong to the SpellPass
            // afterwards, and beams and bursts both draw textures[0].
            textures.AddRange (sheets.Select (sheet => GpuLevel.CreateTexture2D (device, sheet)));
            capsules = CapsuleLights.Create (device, light, capsule);
            // The additive effect is borrowed. It is not in Effects and Dispose leaves it alone.
            beams = new BeamDrawing (device, arcane, additive, textures[0]);
            bursts = new BurstDrawing (device, additive, textures[0], textures[1]);
            shields = new ShieldDrawing (device, shield, textures[2]);
            return new SpellPass (capsules, beams, bursts, shields, new BubbleDrawing (bubble, textures[2]), textures.ToArray(), arcane, shield, bubble);
        }
        catch
        {
            shields?.Dispose();
            bursts?.Dispose();
            beams?.Dispose();
            capsules?.Dispose();
            textures.ForEach (t => t.Dispose());
            throw;
        }
    }

    private static void Release (RenderQueue<GraphicsDevice> gpu, IEnumerable<Task<GameEffect>> effects)
    {
        // Only loads that completed successfully have an effect to dispose.
        GameEffect[] made = effects.Where (t => t.IsCompletedSuccessfully).Select (t => t.Result).ToArray();
        if (made.Length > 0)
        {
            // Disposal is queued to the render queue and not awaited, so Release returns before it
            // runs.
            gpu.Enqueue (_ => Array.ForEach (made, e => e.Dispose()));
        }
    }

    /// <summary>
    /// Draw a frame's beams and bursts, and the bubbles when <paramref name="modelOf"/> is given.
    /// The caller owns the render target and the scene parameters.
    /// </summary>
    public void Draw (GraphicsDevice device, SpellPictures pictures, GlobalEffectValues globals, Func<string, GpuLevel>? modelOf = null)
    {
        ArgumentNullException.ThrowIfNull (pictures);
        Beams.Draw (device, pictures.Beams, globals);
        Bursts.Draw (device, pictures.Bolts, pictures.Discs, globals.CameraPosition);
        // Without modelOf the bubbles are skipped for this call. Beams are always drawn first,
        // then bursts.
        if (modelOf is not null)
        {
            Bubbles.Draw (device, pictures.Bubbles, modelOf);
        }
    }

    /// <summary>
    /// The shield bodies, drawn against the depth map <paramref name="depth"/>.
    /// </summary>
    public void DrawShields (GraphicsDevice device, SpellPictures pictures, GlobalEffectValues globals, Texture2D depth)
    {
        ArgumentNullException.ThrowIfNull (pictures);
        Shields.Draw (device, pictures.Shields, globals, depth);
    }

    public void Dispose()
    {
        // The additive effect passed to Load is not disposed here.
        Beams.Dispose();
        Bursts.Dispose();
        Shields.Dispose();
        Capsules.Dispose();
        Array.ForEach (sheets, s => s.Dispose());
        Arcane.Dispose();
        Shield.Dispose();
        Bubble.Dispose();
    }
}
