/*
 * Builds, saves and searches a per-checkout list of indexable files. RefreshAsync asks Git for
 * tracked, untracked and ignored paths, filters them, reads and hashes each kept file, and commits
 * the snapshot to the cache under the checkout's key. SearchAsync ranks the saved snapshot's paths
 * against a query and rechecks the shown matches on disk. ValidateOpenAsync rehashes one chosen
 * file before returning its path. ReadSourceAsync supplies the identity (key, root, branch,
 * commit) that each of them compares with the saved snapshot. Each public method calls the
 * caller's validate callback at its start and again before it returns or commits.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.RepositorySearch;

/// <summary>
/// The local file index of a Git checkout: the tracked and unignored files Git lists, read and hashed at
/// refresh, with what was left out and why; searched by path without touching the model. Each call takes a
/// callback that rechecks the caller's selection before a result is trusted.
/// </summary>
public sealed class RepositoryFileIndex(IRepositoryFileIndexCache cache, string cacheRoot)
{
    /// <summary>
    /// Stamped into each snapshot RefreshAsync builds.
    /// </summary>
    private const int Schema = 2;
    private const int MaxFiles = 12_000;
    /// <summary>
    /// 512 KiB per file; a larger file is excluded as TooLarge before it is read.
    /// </summary>
    private const long MaxFileBytes = 512 * 1024;
    /// <summary>
    /// 256 MiB across all kept files; together with MaxFiles this decides the Budget exclusion.
    /// </summary>
    private const long MaxTotalBytes = 256L * 1024 * 1024;
    /// <summary>
    /// At most 200 ranked matches are checked on disk and returned; MoreMatches reports when the
    /// ranking held more.
    /// </summary>
    private const int MaxMatches = 200;
    /// <summary>
    /// Each exclusion group keeps up to 8 example paths, while its Count still covers every
    /// excluded path.
    /// </summary>
    private const int MaxExamples = 8;
    /// <summary>
    /// A path segment equal to one of these names marks the file Generated, compared with letter
    /// case. RepositorySymbolSearch filters its listing by the same names.
    /// </summary>
    internal static readonly string[] GeneratedFolders = ["bin", "obj", "node_modules"];
    /// <summary>
    /// Suffixes are matched at the end of the path, letter case aside.
    /// </summary>
    private static readonly string[] GeneratedSuffixes = [".g.cs", ".g.i.cs", ".min.js", ".min.css"];

    /// <summary>Matches <paramref name="query"/> against the saved index; the matches shown are checked on disk first.</summary>
    public async Task<RepositoryFileSearchResult> SearchAsync(CodingWorkspace workspace, string query, RepositoryFileMatch match,
        Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        await validate(ct).ConfigureAwait(false);
        var source = await ReadSourceAsync(workspace, ct).ConfigureAwait(false);
        // The snapshot is looked up by the key of the current top folder, so another checkout
        // finds its own snapshot or none.
        var snapshot = await cache.ReadAsync(source.Key, ct).ConfigureAwait(false);
        if (snapshot is null)
            return new(source, RepositoryIndexState.NotIndexed, "This folder has no local file index yet. Refresh the index to search its files.",
                null, 0, null, [], false, []);

        // A null query is treated as empty, which lists every indexed file by path.
        var ranked = Rank(snapshot.Files, query?.Trim() ?? "", match).ToList();
        var shown = new List<RepositoryIndexedFile>();
        var changed = false;
        foreach (var file in ranked.Take(MaxMatches))
        {
            ct.ThrowIfCancellationRequested();
            // A match that is gone or resized since the refresh is not offered for opening.
            var info = new FileInfo(Path.Combine(source.WorkingRoot, file.RelativePath));
            // Only existence, link status and byte length are compared here; the content hash is
            // compared only in ValidateOpenAsync.
            if (info.Exists && info.LinkTarget is null && info.Length == file.Length) shown.Add(file);
            else changed = true;
        }
        var checkedAt = DateTimeOffset.UtcNow;
        await validate(ct).ConfigureAwait(false);
        // Null equals null here, so a checkout that stays unborn or detached does not count as
        // moved.
        var moved = snapshot.Source.Branch != source.Branch || snapshot.Source.Commit != source.Commit;
        // Either cause makes the state Stale, and the moved message wins when both hold.
        // Exclusions come from the saved snapshot, not from a new scan.
        return new(source, moved || changed ? RepositoryIndexState.Stale : RepositoryIndexState.Current,
            moved ? "The checkout moved to another branch or commit since the index was refreshed. Refresh the index."
                : changed ? "Some files changed since the index was refreshed. Refresh the index." : null,
            snapshot.RefreshedAt, snapshot.Files.Count, checkedAt, shown, ranked.Count > MaxMatches, snapshot.Exclusions);
    }

    /// <summary>Reads the checkout's files again and saves the new index; a newer index saved meanwhile by another window wins.</summary>
    public async Task<RepositoryIndexSnapshot> RefreshAsync(CodingWorkspace workspace, Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        await validate(ct).ConfigureAwait(false);
        var source = await ReadSourceAsync(workspace, ct).ConfigureAwait(false);
        // The previous revision becomes the expected value of the compare-and-commit at the end.
        var previous = await cache.ReadAsync(source.Key, ct).ConfigureAwait(false);
        var root = source.WorkingRoot;
        var excluded = new Dictionary<RepositoryFileExclusion, List<string>>();
        // Collects excluded paths by reason, creating a reason's list on its first use.
        void Exclude(RepositoryFileExclusion reason, string path)
        {
            if (!excluded.TryGetValue(reason, out var list)) excluded[reason] = list = [];
            list.Add(path);
        }

        // -s puts mode, object and stage before each tracked path, and -z separates entries with
        // NUL, so paths containing spaces or newlines stay whole.
        var tracked = await ListAsync(root, ct, "ls-files", "-z", "-s", "--cached").ConfigureAwait(false);
        // Untracked files not matched by the standard ignore rules carry no mode and become plain
        // candidates.
        var untracked = await ListAsync(root, ct, "ls-files", "-z", "--others", "--exclude-standard").ConfigureAwait(false);
        // --directory reports a wholly ignored folder as one entry, so the Ignored count is of
        // entries, not of files.
        foreach (var ignored in await ListAsync(root, ct, "ls-files", "-z", "--others", "--ignored", "--exclude-standard", "--directory").ConfigureAwait(false))
            Exclude(RepositoryFileExclusion.Ignored, ignored);

        // Tracked entries read "mode object stage\tpath"; links (120000) and submodules (160000) are not files to index.
        var candidates = new List<string>();
        foreach (var entry in tracked)
        {
            var tab = entry.IndexOf('\t');
            // For example, "100644 <object> 0\tsrc/a.cs" gives mode "100644" and path "src/a.cs".
            // An entry without a tab is taken whole as the path, with an empty mode.
            var (mode, path) = tab < 0 ? ("", entry) : (entry[..entry.IndexOf(' ')], entry[(tab + 1)..]);
            if (mode == "160000") Exclude(RepositoryFileExclusion.Submodule, path);
            else if (mode == "120000") Exclude(RepositoryFileExclusion.Symlink, path);
            else candidates.Add(path);
        }
        candidates.AddRange(untracked);

        var files = new List<RepositoryIndexedFile>();
        var total = 0L;
        // The resolved cache folder gets a trailing separator, so the prefix test matches only
        // paths inside it and not a sibling whose name starts the same way.
        var cacheFolder = Path.TrimEndingDirectorySeparator(PhysicalPathIdentity.Resolve(cacheRoot)) + Path.DirectorySeparatorChar;
        // Dropping duplicates and walking in ordinal path order makes the result repeatable, and
        // that order decides which files the budget keeps.
        foreach (var path in candidates.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var full = Path.Combine(root, path);
            var segments = path.Split('/');
            // Generated paths and files inside the index cache folder are dropped before any disk
            // access.
            if (segments.Any(GeneratedFolders.Contains) || GeneratedSuffixes.Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                || full.StartsWith(cacheFolder, StringComparison.Ordinal))
            {
                Exclude(RepositoryFileExclusion.Generated, path);
                continue;
            }
            // A path over 512 characters is recorded as Unreadable without being opened.
            if (path.Length > 512) { Exclude(RepositoryFileExclusion.Unreadable, path); continue; }
            var info = new FileInfo(full);
            // An entry that is a directory on disk is grouped with submodules.
            if (Directory.Exists(full)) { Exclude(RepositoryFileExclusion.Submodule, path); continue; }
            if (!info.Exists) { Exclude(RepositoryFileExclusion.Missing, path); continue; }
            if (info.LinkTarget is not null) { Exclude(RepositoryFileExclusion.Symlink, path); continue; }
            if (info.Length > MaxFileBytes) { Exclude(RepositoryFileExclusion.TooLarge, path); continue; }
            // Uses the on-disk length before reading, and the loop continues after an exclusion.
            // For example, with 255.9 MiB kept, a 200 KiB file is excluded but a later 50 KiB file
            // still fits.
            if (files.Count >= MaxFiles || total + info.Length > MaxTotalBytes) { Exclude(RepositoryFileExclusion.Budget, path); continue; }
            byte[] bytes;
            // Only I/O and access errors become Unreadable; cancellation and other exceptions end
            // the refresh.
            try { bytes = await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Exclude(RepositoryFileExclusion.Unreadable, path); continue; }
            if (!IsText(bytes)) { Exclude(RepositoryFileExclusion.Binary, path); continue; }
            // The hash is uppercase hex SHA-256. The total adds the bytes actually read, not the
            // length checked above.
            files.Add(new(path, Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length));
            total += bytes.Length;
        }

        var inventory = new StringBuilder();
        // One line per file (path, NUL, hash, NUL, length, newline) in walk order, so the
        // inventory hash sums up the whole file set in one value.
        foreach (var file in files) inventory.Append(file.RelativePath).Append('\0').Append(file.Sha256).Append('\0').Append(file.Length).Append('\n');
        // A new Guid per build gives every committed snapshot a new Revision, even when the files
        // are identical.
        var snapshot = new RepositoryIndexSnapshot(Schema, Guid.NewGuid().ToString("N"), source,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inventory.ToString()))), files,
            excluded.OrderBy(e => e.Key).Select(e => new RepositoryExclusionGroup(e.Key, e.Value.Count, e.Value.Take(MaxExamples).ToList())).ToList(),
            DateTimeOffset.UtcNow);
        // Checked before saving, so a selection that changed during the scan stops the commit.
        await validate(ct).ConfigureAwait(false);
        // The commit succeeds only while the cache still holds the revision read at the start.
        if (await cache.TryCommitAsync(snapshot, previous?.Revision!, ct).ConfigureAwait(false)) return snapshot;
        // Otherwise another writer committed first, and its snapshot is returned in place of this
        // one.
        return await cache.ReadAsync(source.Key, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Another window is updating the file index. Try again.");
    }

    /// <summary>
    /// The full path of an indexed file, once it is proved to still be the file the index saw: inside the same
    /// working folder, not a link, with the same bytes.
    /// </summary>
    public async Task<string> ValidateOpenAsync(CodingWorkspace workspace, RepositoryIndexSource source, RepositoryIndexedFile file,
        Func<CancellationToken, Task> validate, CancellationToken ct)
    {
        await validate(ct).ConfigureAwait(false);
        var current = await ReadSourceAsync(workspace, ct).ConfigureAwait(false);
        // Equal keys mean the same physical top folder, because the key is a hash of that path.
        if (current.Key != source.Key) throw new InvalidOperationException("The working folder changed. Search again.");
        var root = Path.TrimEndingDirectorySeparator(current.WorkingRoot) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(current.WorkingRoot, file.RelativePath));
        // GetFullPath collapses "..", so an escaping relative path fails the prefix test. The path
        // must also equal its own PhysicalPathIdentity.Resolve form, the same resolution applied
        // to the root.
        if (!path.StartsWith(root, StringComparison.Ordinal) || PhysicalPathIdentity.Resolve(path) != path)
            throw new InvalidOperationException("The file is outside the working folder.");
        var info = new FileInfo(path);
        // The size is checked first, so the file is read and hashed only when its size still
        // matches. The saved hash is uppercased to match ToHexString.
        if (!info.Exists || info.Length != file.Length
            || Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false))) != file.Sha256.ToUpperInvariant())
            throw new InvalidOperationException("The file changed since the index was refreshed. Refresh the index.");
        await validate(ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>The checkout's identity: its physical top folder (hashed into the key), branch and commit.</summary>
    internal static async Task<RepositoryIndexSource> ReadSourceAsync(CodingWorkspace workspace, CancellationToken ct)
    {
        var folder = workspace.FullRoot;
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The working folder is missing.");
        // rev-parse --show-toplevel fails outside a Git work tree, which becomes the "Open a Git
        // project" error.
        var (exit, top, _) = await TaskWorktrees.RunAsync(folder, ct, null, "rev-parse", "--show-toplevel").ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException("Open a Git project to search its files.");
        var root = PhysicalPathIdentity.Resolve(TaskWorktrees.Text(top).Trim());
        // With -q, an unborn HEAD gives no commit and a detached HEAD gives no branch; both are
        // recorded as null rather than raised.
        var (headExit, head, _) = await TaskWorktrees.RunAsync(root, ct, null, "rev-parse", "--verify", "-q", "HEAD").ConfigureAwait(false);
        var (branchExit, branch, _) = await TaskWorktrees.RunAsync(root, ct, null, "symbolic-ref", "-q", "HEAD").ConfigureAwait(false);
        // The key is the uppercase hex SHA-256 of the UTF-8 root path, so opening any subfolder of
        // one checkout gives the same key.
        return new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root))), root,
            branchExit == 0 ? TaskWorktrees.Text(branch).Trim() : null,
            headExit == 0 ? TaskWorktrees.Text(head).Trim() : null);
    }

    /// <summary>
    /// core.quotepath=off leaves non-ASCII paths unescaped. The -z output is split on NUL, and
    /// empty entries are dropped.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ListAsync(string root, CancellationToken ct, params string[] args)
        => (await TaskWorktrees.GitAsync(root, ct, ["-c", "core.quotepath=off", .. args]).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Text is valid UTF-8 without NUL bytes.</summary>
    internal static bool IsText(byte[] bytes)
    {
        // A NUL byte marks the file as binary before decoding. The strict decoder then throws on
        // any invalid UTF-8 sequence.
        if (Array.IndexOf(bytes, (byte)0) >= 0) return false;
        try { _ = new UTF8Encoding(false, true).GetCharCount(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Matching files, best first: a match in the file name before one spread over folders, a tighter fuzzy
    /// match before a looser one, then the shorter path. An empty query lists every file by path.
    /// </summary>
    private static IEnumerable<RepositoryIndexedFile> Rank(IReadOnlyList<RepositoryIndexedFile> files, string query, RepositoryFileMatch match)
    {
        // An empty query skips scoring and returns every file in ordinal path order.
        if (query.Length == 0) return files.OrderBy(f => f.RelativePath, StringComparer.Ordinal);
        var scored = new List<(RepositoryIndexedFile File, int InName, int Span)>();
        foreach (var file in files)
        {
            // The name is the part after the last '/', or the whole path when there is none.
            var name = file.RelativePath[(file.RelativePath.LastIndexOf('/') + 1)..];
            if (match == RepositoryFileMatch.Exact)
            {
                // Every exact match gets Span = query.Length, so exact results are ordered by
                // InName, then path length, then path.
                if (file.RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase))
                    scored.Add((file, name.Contains(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1, query.Length));
            }
            else if (FuzzySpan(file.RelativePath, query) is { } span)
                scored.Add((file, FuzzySpan(name, query) is null ? 1 : 0, span));
        }
        // Lower values sort first: InName 0 (matched within the file name), then the smaller span,
        // then the shorter path, then ordinal path order.
        return scored.OrderBy(s => s.InName).ThenBy(s => s.Span).ThenBy(s => s.File.RelativePath.Length)
            .ThenBy(s => s.File.RelativePath, StringComparer.Ordinal).Select(s => s.File);
    }

    /// <summary>The length of the text the query's characters span in order (letter case aside), or null when they do not all appear.</summary>
    private static int? FuzzySpan(string text, string query)
    {
        int? best = null;
        // Called only with a non-empty query. Each occurrence of the first character is tried as a
        // start, and later characters are taken greedily at their next occurrence.
        for (var start = text.IndexOf(query[0].ToString(), StringComparison.OrdinalIgnoreCase); start >= 0;
             start = start + 1 < text.Length ? text.IndexOf(query[0].ToString(), start + 1, StringComparison.OrdinalIgnoreCase) : -1)
        {
            var at = start;
            for (var q = 1; q < query.Length && at >= 0; q++)
                at = at + 1 < text.Length ? text.IndexOf(query[q].ToString(), at + 1, StringComparison.OrdinalIgnoreCase) : -1;
            // If the rest cannot be found after this start, no later start can find it either.
            if (at < 0) break;
            // Example: "rfi" in "src/RepositoryFileIndex.cs". Starting at the 'r' at index 1 gives
            // span 15, but starting at index 12 gives 'F' at 14 and 'i' at 15, so the span is 4.
            best = Math.Min(best ?? int.MaxValue, at - start + 1);
        }
        return best;
    }
}
