using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Characters;

/// <summary>Loaded <see cref="BestiaryRecord">record</see> repository by asset to create new characters in scenes.</summary>
/// <remarks>Abstraction to share <see cref="Bestiary"/>, which is kept in the asset layer.</remarks>
public interface IBestiary
{
    (CharacterTemplate Template, CharacterAnimations Animations)? Find(string asset);
}
