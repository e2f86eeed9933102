using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SydeTor.Agent.Runtime;

namespace SydeTor.Missions;

/// <summary>
/// Exact full-file evidence read during the current tool turn.<br/>
/// A file transform may commit only against this digest rather than trusting a
/// caller-supplied input file, preventing a stale caller from racing a newer
/// writer and producing a superficially valid but semantically lost output.
/// </summary>
public static class TextFileObservations
{
    /// <summary>
    /// Holds the digests weakly per turn state, so they are released with the turn; a digest is
    /// never carried into another turn.
    /// </summary>
    private static readonly ConditionalWeakTable<CurrentTurnToolAccessState, ConcurrentDictionary<string, string>> Observations = new();

    public static string? ExpectedSha256(string path)
    {
        // Outside a turn context this returns null, meaning no observation.
        var state = new AsyncLocalCurrentTurnContextAccessor().Current?.ToolAccessState;
        return state is not null &&
               Observations.TryGetValue(state, out var files) &&
               files.TryGetValue(System.IO.Path.GetFullPath(path), out var digest)
            ? digest
            : null;
    }

    public static void Observe(string path, string sha256)
    {
        // Outside a turn context the observation is dropped.
        var state = new AsyncLocalCurrentTurnContextAccessor().Current?.ToolAccessState;
        if (state is null)
        {
            return;
        }
        var files = Observations.GetValue(
            state,
            static _ => new ConcurrentDictionary<string, string>(
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
        // Paths are normalised to full form, so relative and absolute spellings of one file share
        // a key; the latest digest wins.
        files[System.IO.Path.GetFullPath(path)] = sha256;
    }
}
