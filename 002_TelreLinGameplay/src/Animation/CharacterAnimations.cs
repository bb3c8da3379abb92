/*
 * Groups a character's animation sets with an optional skeleton; set zero is the default and must
 * hold the idle animation that the animator falls back to.
 */
namespace TelreLin.Gameplay.Animation;

public sealed class CharacterAnimations
{
    public const int Default = 0;

    public const string Idle = "idle";

    public CharacterAnimations(IReadOnlyList<AnimationSet> sets, Skeleton? skeleton = null)
    {
        ArgumentNullException.ThrowIfNull(sets);
        // A null first set fails this check just as a set without idle does.
        if (sets.Count == 0 || sets[0]?.Find(Idle) is null)
            throw new ArgumentException("the default set needs an idle animation", nameof(sets));
        Sets = sets;
        Skeleton = skeleton;
    }

    public IReadOnlyList<AnimationSet> Sets
    {
        get;
    }

    public Skeleton? Skeleton
    {
        get;
    }

    public AnimationSet DefaultSet => Sets[Default];
}
