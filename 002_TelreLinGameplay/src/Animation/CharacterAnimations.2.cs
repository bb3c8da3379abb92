using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Animation;

/// <summary>A collection of <see cref="Clip"/>s for a <see cref="IPlayable">character</see>.</summary>
[Serializable]
public class CharacterAnimations
{
    /// <summary>A collection of <see cref="Clip"/>s for a <see cref="IPlayable">character</see>.<para/>
    /// </summary>
    public CharacterAnimations(in ReadOnlySpan<Clip> clips)
    {
    }
}
