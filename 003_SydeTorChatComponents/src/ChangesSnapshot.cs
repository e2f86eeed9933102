/*
 * Records a branch's upstream, ahead/behind counts and changed files; Failed yields an empty
 * snapshot carrying only an error, and ChangesDiff pairs diff text with a truncation flag.
 */
using System.Collections.Generic;

namespace SydeTor.Chat.Components;

public sealed record ChangesSnapshot(string Branch, string Upstream, int Ahead, int Behind, IReadOnlyList<ChangedFile> Files)
{
    public string? Error { get; init; }

    public static ChangesSnapshot Failed(string error) => new(null, null, 0, 0, System.Array.Empty<ChangedFile>()) { Error = error };
}

public sealed record ChangesDiff(string Text, bool Truncated = false);
