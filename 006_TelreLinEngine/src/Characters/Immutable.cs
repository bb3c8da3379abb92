using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TelreLin.Engine.Characters;

/// <summary>
/// A list that a template keeps for good: the items are copied when it is made,
/// so changing the list it was made from afterwards changes nothing in the
/// template, and nothing can change it through the list itself.
/// </summary>
public sealed class Immutable<T>(IEnumerable<T> items) : ReadOnlyCollection<T>(items.ToArray());
