/*
 * Serves one page of a coding goal's ledger from the file-backed goal store. It loads the goal,
 * builds its ledger entries, rewrites each entry's relative file paths against the goal's
 * repository root, and hands the result to the ledger pager.
 */
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

public sealed class FileGoalLedger(FileCodingGoalStore goals) : ICodingGoalLedger
{
    private FileCodingGoalStore _goals = goals;
    private readonly CodingGoalLedgerBuilder _builder = new();

    public async Task<CodingGoalLedgerPage?> ReadAsync(
        Guid goalId,
        int offset = 0,
        int take = 50,
        bool includeObservations = false,
        CancellationToken ct = default)
    {
        var root = await _goals.GetAsync(goalId, ct).ConfigureAwait(false);
        // An unknown goal id yields null rather than an empty page.
        if (root is null)
        {
            return null;
        }

        var repo = CodingGoalPayload.Read(root).RepositoryRoot;
        var entries = _builder.Build(root, includeObservations);
        // Without a repository root the entries pass through as built, and entries listing no
        // files keep their original instance.
        IReadOnlyList<CodingGoalLedgerEntry> resolved = string.IsNullOrEmpty(repo)
            ? entries
            : entries.Select(
                entry => entry.Files.Count == 0 ? entry : entry with { Files = Resolve(entry.Files, repo) }).ToArray();
        return CodingGoalLedger.Page(root, resolved, offset, take, repo);
    }

    /// <summary>
    /// Resolve each relative path against the repository root. Absolute paths and paths that cannot be resolved
    /// are returned unchanged, and the list is de-duplicated.
    /// </summary>
    private static IReadOnlyList<string> Resolve(IReadOnlyList<string> files, string root)
    {
        var resolved = new List<string>(files.Count);
        foreach (var path in files)
        {
            var candidate = path;
            if (!Path.IsPathRooted(candidate))
            {
                try
                {
                    // GetFullPath also normalizes dot segments, so with root "/repo" the path
                    // "src/../a.cs" becomes "/repo/a.cs".
                    candidate = Path.GetFullPath(Path.Combine(root, candidate));
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (PathTooLongException)
                {
                }
            }

            // Duplicates are checked after resolution, so "a.cs" and "./a.cs" collapse into one
            // entry. The ordinal comparison keeps paths that differ only in case.
            if (!resolved.Contains(candidate, StringComparer.Ordinal))
            {
                resolved.Add(candidate);
            }
        }

        return resolved;
    }
}
