/*
 * Describes one interactable in a level as an immutable record. Both highlight lists, including
 * each inner list of AnimHighlight, are passed through ReadOnly.List at construction and again in
 * init.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Content.Levels {
    public sealed record InteractableDefinition(string Locator, int Key, InteractType Type, bool Enabled, IReadOnlyList<IReadOnlyList<string>> AnimHighlight, IReadOnlyList<string> PhysHighlight, ActionBlock Actions) {
        /// <summary>
        /// This initializer reads the constructor parameter, not the property. Select throws
        /// ArgumentNullException if AnimHighlight is null, and each inner list is wrapped as well
        /// as the outer one.
        /// </summary>
        private readonly IReadOnlyList<IReadOnlyList<string>> animHighlight = ReadOnly.List<IReadOnlyList<string>>(AnimHighlight.Select(ReadOnly.List<string>));
        private readonly IReadOnlyList<string> physHighlight = ReadOnly.List<string>(PhysHighlight);

        public IReadOnlyList<IReadOnlyList<string>> AnimHighlight {
            get => animHighlight;
            // This runs for with-expressions and object initializers, so copies get the same
            // wrapping as construction.
            init => animHighlight = ReadOnly.List<IReadOnlyList<string>>(value.Select(ReadOnly.List<string>));
        }

        public IReadOnlyList<string> PhysHighlight {
            get => physHighlight;
            init => physHighlight = ReadOnly.List<string>(value);
        }
    }
}
