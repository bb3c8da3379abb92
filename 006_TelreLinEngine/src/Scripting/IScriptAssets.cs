using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Loads the assets a script world summons entities from, by their game asset names.
/// Returns null when no such template exists.
/// </summary>
public interface IScriptAssets
{
    /// <summary>
    /// The item template loaded from <paramref name="asset"/>.
    /// </summary>
    ItemTemplate? Item(string asset);

    /// <summary>
    /// The physics entity template loaded from <paramref name="asset"/>; null when there is none.
    /// The default answers nothing.
    /// </summary>
    PropTemplate? Prop(string asset) => null;

    /// <summary>
    /// The boss a name stands for. The default answers nothing.
    /// </summary>
    IFightBoss? Boss(string name) => null;

    /// <summary>
    /// The asset an entity template was loaded from; null where it is not known.
    /// </summary>
    string? AssetOf(object template) => null;
}
