/*
 * Represents one wave as an ordered list of blocks, which passes through ReadOnly.List at
 * construction and in init.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Levels {
    public sealed record WaveDefinition(IReadOnlyList<WaveBlock> Blocks) {
        private readonly IReadOnlyList<WaveBlock> blocks = ReadOnly.List<WaveBlock>(Blocks);

        public IReadOnlyList<WaveBlock> Blocks {
            get => blocks;
            init => blocks = ReadOnly.List<WaveBlock>(value);
        }
    }
}
