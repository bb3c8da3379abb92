/*
 * Immutable record giving a special ability's type name, optional animation, display name and
 * element list.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka
{
    public sealed record SpecialAbilityContent(
        string TypeName,
        string? Animation,
        string DisplayName,
        IReadOnlyList<Elements> Elements
    );
}
