/*
 * Holds one scripted trigger: its key, auto-run and repeat settings, groups of script-node
 * conditions, and the actions to run.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Content.Levels {
    public sealed record TriggerDefinition(string Id, int Key, bool AutoRun, float Repeat, IReadOnlyList<IReadOnlyList<ScriptNode>> Conditions, ActionBlock Actions) {
        /// <summary>
        /// Both levels of Conditions go through ReadOnly.List, and a null Conditions throws from
        /// Select.
        /// </summary>
        private readonly IReadOnlyList<IReadOnlyList<ScriptNode>> conditions = ReadOnly.List<IReadOnlyList<ScriptNode>>(Conditions.Select(ReadOnly.List<ScriptNode>));

        public IReadOnlyList<IReadOnlyList<ScriptNode>> Conditions {
            get => conditions;
            init => conditions = ReadOnly.List<IReadOnlyList<ScriptNode>>(value.Select(ReadOnly.List<ScriptNode>));
        }
    }
}
