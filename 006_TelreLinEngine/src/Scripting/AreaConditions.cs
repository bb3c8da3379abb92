using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A base class for conditions that are applied to a specific area.
/// If the area's name is invalid, the condition will return false.
/// </summary>
public abstract class AreaCondition : ScriptCondition
{
    /// <summary>
    /// Gets or sets the name of the area in which to check.
    /// </summary>
    public string Area { get; set; } = "";

    /// <summary>
    /// Called only after IsMet has found the area, so the argument is not null.
    /// </summary>
    protected abstract bool Holds(ScriptArea area);

    /// <summary>
    /// An unknown area makes the condition false without evaluating the base check.
    /// </summary>
    public override bool IsMet(Character sender) =>
        Scene.Places.Area(Hash(Area)) is not null && base.IsMet(sender);

    /// <summary>
    /// The area is looked up again here; the null-forgiving operator depends on IsMet having
    /// succeeded first.
    /// </summary>
    protected sealed override bool Holds(Character sender) =>
        Holds(Scene.Places.Area(Hash(Area))!);
}

/// <summary>
/// Checks the number and/or type of characters in an area.
/// </summary>
public sealed class PresentCondition : AreaCondition
{
    /// <summary>
    /// Gets or sets the type of the instances (either a class or "any").
    /// For instance, when comparing against "4 enemies" Type is "enemy".
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// Gets or sets the amount of instances to expect.
    /// </summary>
    public int Nr { get; set; }

    /// <summary>
    /// Gets or sets the comparison method (equal, less, more). If set to less
    /// this means that the Nr parameter is matched to be less than the number of
    /// instances of Type. For instance, 12 enemies is 'greater' than 4 enemies.
    /// </summary>
    public CompareMethod CompareMethod { get; set; }

    /// <summary>
    /// Gets or sets whether invisible characters should be checked or not.
    /// </summary>
    public bool IncludeInvisible { get; set; } = true;

    protected override bool Holds(ScriptArea area)
    {
        // "any" is matched exactly and case-sensitively; any other value counts characters of that
        // type.
        var nr = Type == "any" ? area.Count : area.CountOf(Type);
        // Hidden characters of the type are subtracted, e.g. 5 goblins with 2 invisible count as
        // 3.
        if (!IncludeInvisible) nr -= area.Characters.Count(
            c => c.IsInvisible && (Type == "any" ||
                string.Equals(c.Template.Id, Type, StringComparison.OrdinalIgnoreCase)));
        // The counted number is the first operand and Nr the second.
        return Compare(CompareMethod, nr, Nr);
    }
}

/// <summary>
/// Checks the number and/or faction of characters in an area.
/// </summary>
public sealed class FactionPresentCondition : AreaCondition
{
    /// <summary>
    /// Gets or sets the characters factions.
    /// </summary>
    public Factions Factions { get; set; }

    /// <summary>
    /// Gets or sets the amount of instances to expect.
    /// </summary>
    public int Nr { get; set; }

    /// <summary>
    /// Gets or sets the comparison method (equal, less, more). If set to less
    /// this means that the Nr parameter is matched to be less than the number of
    /// instances of the factions. For instance, 8 allies is 'greater' than 4 allies.
    /// </summary>
    public CompareMethod CompareMethod { get; set; }

    /// <summary>
    /// Gets or sets whether invisible characters should be checked or not.
    /// </summary>
    public bool IncludeInvisible { get; set; } = true;

    protected override bool Holds(ScriptArea area)
    {
        var nr = area.CountOf(Factions);
        // A character counts if it shares any faction bit, e.g. Factions = A|B counts a character
        // that is only B.
        if (!IncludeInvisible) nr -= area.Characters.Count(c => c.IsInvisible && (c.Factions & Factions) is not 0);
        return Compare(CompareMethod, nr, Nr);
    }
}

/// <summary>
/// Checks for a presence of an entity with a specific unique Id.
/// </summary>
public sealed class IdPresentCondition : AreaCondition
{
    public IdPresentCondition()
    {
        // By default the whole level is searched.
        Area = "any";
    }

    /// <summary>
    /// Gets or sets the 'id' of the entity.
    /// </summary>
    public string Id { get; set; } = "";

    protected override bool Holds(ScriptArea area)
    {
        var id = Hash(Id);
        // Only the first entity with the id is checked; if that one is dead the condition is
        // false.
        var e = area.Entities.FirstOrDefault(e => e.UniqueId == id);
        return e is not null && !e.IsDead;
    }
}

/// <summary>
/// Checks the number of physics objects in an area.
/// </summary>
public sealed class PhysicsPresentCondition : AreaCondition
{
    public PhysicsPresentCondition()
    {
        // By default the whole level is searched.
        Area = "any";
    }

    /// <summary>
    /// Gets or sets whether only damagable objects should be considered.
    /// </summary>
    public bool OnlyDamagable { get; set; }

    /// <summary>
    /// Gets or sets the amount of instances to expect.
    /// </summary>
    public int Nr { get; set; }

    /// <summary>
    /// Gets or sets the comparison method (equal, less, more). If set to less
    /// this means that the Nr parameter is matched to be less than the number of
    /// instances.
    /// </summary>
    public CompareMethod CompareMethod { get; set; }

    protected override bool Holds(ScriptArea area)
    {
        // With OnlyDamagable set, only objects that are both physics objects and damageable are
        // counted.
        return Compare(CompareMethod, area.Entities
                .Count(e => e.IsPhysicsObject && (!OnlyDamagable || e.IsDamageable)),
            Nr);
    }
}
