using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// The sound banks an item's special abilities play their sounds in (see <see cref="SoundBank"/>).
/// </summary>
public static class Categories
{
    /// <summary>
    /// A special ability's sound: an ability does what a magick does, so it sounds in the spells
    /// bank, the way <see cref="Spells.Magicks.MagickEffects.SpellsBank"/> plays the magicks.
    /// </summary>
    public const int Ability = SoundBank.Spells;
}
