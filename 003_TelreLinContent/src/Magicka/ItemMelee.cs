/*
 * Holds an item's melee range, multi-hit flag and condition event collections.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;
public sealed record class ItemMelee(float Range, bool MultiHit, IReadOnlyList<EventCollectionContent> Conditions);
