/*
 * Indexes animations by name, ignoring case, and checks each clip, speed and blend time before
 * adding it, so a bad entry throws and no set is built.
 */
namespace TelreLin.Gameplay.Animation;

public sealed class AnimationSet
{
    private readonly Dictionary<string, CharacterAnimation> byName;

    public AnimationSet(IEnumerable<CharacterAnimation> animations)
    {
        ArgumentNullException.ThrowIfNull(animations);
        byName = new Dictionary<string, CharacterAnimation>(StringComparer.OrdinalIgnoreCase);
        foreach (var animation in animations)
        {
            animation.Clip.Validate();
            if (!float.IsFinite(animation.Speed) || !float.IsFinite(animation.BlendTime))
                throw new ArgumentOutOfRangeException(nameof(animations), animation.Name, "the speed and blend time must be finite");
            // An animation whose name matches an earlier one in any case replaces it instead of
            // throwing.
            byName[animation.Name] = animation;
        }
    }

    public int Count => byName.Count;

    /// <summary>
    /// Returns null when no animation has that name.
    /// </summary>
    public CharacterAnimation? Find(string name) => byName.GetValueOrDefault(name);
}
