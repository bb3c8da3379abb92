using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TelreLin.Engine.Dialogs;

/// <summary>
/// A read-only list that a checkpoint can hold and write: it serializes as a
/// plain JSON array, and reads back from one as the
/// <see cref="IReadOnlyList{T}"/> its record declares.
/// </summary>
/// <remarks>
/// It wraps the list it is given without copying, so the caller hands over a
/// list it no longer changes.
/// </remarks>
public sealed class JsonList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
