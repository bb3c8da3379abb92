/*
 * Gathers a level scene's model, flags, settings, ruleset, waves, triggers and interactables into
 * one immutable record. Each list goes through ReadOnly.List in a field initializer at
 * construction. The matching init accessor does the same when a list is set via with or an
 * initializer, so both paths store the same kind of list.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Levels {
    public sealed record SceneDefinition(string Name, string Model, bool ForceNavMesh, bool ForceCamera, SceneSettings Settings, RulesetDefinition Ruleset, IReadOnlyList<WaveDefinition> Waves, IReadOnlyList<TriggerDefinition> Triggers, IReadOnlyList<InteractableDefinition> Interactables) {
        /// <summary>
        /// Field initializers see the positional parameters, which the explicit properties below
        /// replace.
        /// </summary>
        private readonly IReadOnlyList<WaveDefinition> waves = ReadOnly.List<WaveDefinition>(Waves);
        private readonly IReadOnlyList<TriggerDefinition> triggers = ReadOnly.List<TriggerDefinition>(Triggers);
        private readonly IReadOnlyList<InteractableDefinition> interactables = ReadOnly.List<InteractableDefinition>(Interactables);

        public IReadOnlyList<WaveDefinition> Waves {
            get => waves;
            init => waves = ReadOnly.List<WaveDefinition>(value);
        }

        public IReadOnlyList<TriggerDefinition> Triggers {
            get => triggers;
            init => triggers = ReadOnly.List<TriggerDefinition>(value);
        }

        public IReadOnlyList<InteractableDefinition> Interactables {
            get => interactables;
            init => interactables = ReadOnly.List<InteractableDefinition>(value);
        }
    }
}
