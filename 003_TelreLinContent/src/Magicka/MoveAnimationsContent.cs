/*
 * Immutable record that pairs movement properties with a read-only list of animation names.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

public sealed record MoveAnimationsContent(MovementProperties Movement, IReadOnlyList<string> Animations);
