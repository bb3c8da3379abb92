/*
 * Holds dialog state per integer key as records: each entry has a finished flag, two integers and
 * a list of (last, end) pairs.
 */
using System.Collections.Generic;

namespace TelreLin.Engine.Dialogs;

public sealed record DialogsCheckpoint(
    IReadOnlyDictionary<int, DialogsCheckpoint.Dialog> Dialogs
)
{
    public sealed record Dialog(
        bool Finished,
        int Next,
        int Interacted,
        IReadOnlyList<(int last, int end)> Interacts
    );
}
