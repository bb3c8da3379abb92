/*
 * Set-like contract over entities: Contains checks membership and Add records an entity.
 */
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

public interface IHitList
{
    bool Contains(Entity entity);

    void Add(Entity entity);
}
