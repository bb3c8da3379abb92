using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// What a frame's spells draw and light, gathered by the simulation and read by
/// <see cref="SpellPass"/> and the lighting. <see cref="Clear"/> empties it for the next frame.
/// </summary>
public sealed class SpellPictures
{
    /// <summary>
    /// Clear empties the lists but keeps the same instances and their capacity. Readers that hold a
    /// list see it emptied, and the next frame refills it without reallocating.
    /// </summary>
    public void Clear()
    {
        Beams.Clear();
        Bolts.Clear();
        Discs.Clear();
        Shields.Clear();
        Bubbles.Clear();
        Lights.Clear();
        Points.Clear();
    }

    /// <summary>
    /// The additive beams, in draw order.
    /// </summary>
    public List<BeamPicture> Beams { get; } = new();

    /// <summary>
    /// The additive bolts.
    /// </summary>
    public List<BoltPicture> Bolts { get; } = new();

    /// <summary>
    /// The discs among the additives.
    /// </summary>
    public List<DiscPicture> Discs { get; } = new();

    /// <summary>
    /// The shield bodies (every shield form).
    /// </summary>
    public List<ShieldPicture> Shields { get; } = new();

    /// <summary>
    /// The shield bubbles (<see cref="BubblePicture"/>).
    /// </summary>
    public List<BubblePicture> Bubbles { get; } = new();

    /// <summary>
    /// The spells' capsule lights (<see cref="CapsuleLighting"/>).
    /// </summary>
    public List<CapsuleLighting> Lights { get; } = new();

    /// <summary>
    /// The spells' unshadowed point lights (<see cref="PointLighting"/>).
    /// </summary>
    public List<PointLighting> Points { get; } = new();
}
