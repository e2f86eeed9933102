using System.Security.Cryptography;
using System.Text;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Review;

/// <summary>
/// Reads one changed file of a checkout for review (revision, staged and unstaged diffs, hunks) and
/// applies a reviewed stage, unstage or undo to it through git, only while the file is still at the
/// revision the person saw. Hunk patches are written under <paramref name="folder"/> while they apply.
/// </summary>
public sealed class GitChangeReviewService(string folder)
{
    private const int MaxCharacters = 200_000;

    /// <summary>The file's revision and both of its diffs, read from one unchanged revision.</summary>
    public async Task<GitChangeReview> ReadAsync(CodingWorkspace workspace, string path, string? originalPath, CancellationToken ct)
    {
        var before = await ReadRevisionAsync(workspace, path, originalPath, ct).ConfigureAwait(false);
        var staged = await DiffAsync(workspace, before, GitReviewSide.Staged, ct).ConfigureAwait(false);
        var unstaged = await DiffAsync(workspace, before, GitReviewSide.Unstaged, ct).ConfigureAwait(false);
        var after = await ReadRevisionAsync(workspace, path, originalPath, ct).ConfigureAwait(false);
        // Reading the revision again after both diffs makes sure the diffs belong to one state; an
        // edit, stage or commit in between changes HEAD, the index entry or the file hash and
        // refuses the read.
        if (after != before)
            throw new InvalidOperationException("The file changed while it was read. Refresh Changes and try again.");
        return new GitChangeReview(before, staged, unstaged, null);
    }

    /// <summary>
    /// The file's revision: the checkout's HEAD and branch, the index entry and the SHA-256 of the
    /// working file's bytes (null when the file is absent).
    /// </summary>
    public async Task<GitReviewRevision> ReadRevisionAsync(CodingWorkspace workspace, string path, string? originalPath, CancellationToken ct)
    {
        var root = workspace.FullRoot;
        var full = Resolve(root, path);
        // Resolved only to refuse an original path outside the checkout; the result is not used.
        if (originalPath is not null) Resolve(root, originalPath);
        // A failing rev-parse, as with no commit yet, gives a null Commit, which later picks rm
        // --cached.
        var commit = await TryGitAsync(root, ct, "rev-parse", "--verify", "-q", "HEAD").ConfigureAwait(false);
        // A detached HEAD has no symbolic ref, so Branch is null then.
        var branch = await TryGitAsync(root, ct, "symbolic-ref", "-q", "HEAD").ConfigureAwait(false);
        var entry = await AgentWorktrees.GitAsync(root, ct, "ls-files", "-s", "-z", "--", full).ConfigureAwait(false);
        var hash = File.Exists(full)
            ? Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false)))
            : null;
        return new GitReviewRevision(
            new GitReviewSource(root, commit?.Trim() is { Length: > 0 } head ? head : null)
            {
                Branch = branch?.Trim() is { Length: > 0 } name ? name : null,
            },
            path,
            originalPath,
            entry.Length > 0 ? entry : null,
            hash);
    }

    /// <summary>
    /// Applies <paramref name="command"/> when the file is still at the revision it names; a changed
    /// file, an unknown hunk or an action the side does not offer is refused and changes nothing.
    /// </summary>
    public async Task<GitReviewOutcome> ApplyAsync(CodingWorkspace workspace, GitReviewCommand command, CancellationToken ct)
    {
        var revision = command.Revision;
        var review = await ReadAsync(workspace, revision.Path, revision.OriginalPath, ct).ConfigureAwait(false);
        // Record equality compares HEAD, branch, index entry and working-file hash, so any change
        // since the person looked refuses the command before git is touched.
        if (review.Revision != revision)
            throw new InvalidOperationException("The file changed since it was reviewed. Refresh Changes and try again.");
        var diff = command.Side == GitReviewSide.Staged ? review.Staged : review.Unstaged;
        if (!diff.Actions.Contains(command.Action))
            throw new InvalidOperationException($"{command.Action} is not available for the {command.Side.ToString().ToLowerInvariant()} change.");
        var root = workspace.FullRoot;
        var full = Resolve(root, revision.Path);
        var what = command.HunkId is null ? revision.Path : "the hunk of " + revision.Path;
        if (command.HunkId is { } id)
        {
            if (!diff.CanApplyHunks || diff.Hunks.FirstOrDefault(h => h.Id == id) is not { } hunk)
                throw new InvalidOperationException("That hunk is no longer in the reviewed change. Refresh Changes and try again.");
            await ApplyHunkAsync(root, diff.Text, hunk, command.Action, ct).ConfigureAwait(false);
        }
        else if (command.Action == GitReviewAction.Stage)
            await AgentWorktrees.GitAsync(root, ct, "add", "-A", "--", full).ConfigureAwait(false);
        else if (command.Action == GitReviewAction.Unstage)
            await AgentWorktrees.GitAsync(root, ct, revision.Source.Commit is null
                ? ["rm", "--cached", "-q", "--", full]
                : ["restore", "--staged", "--", full]).ConfigureAwait(false);
        else if (revision.IndexEntry is null)
            File.Delete(full);
        else
            await AgentWorktrees.GitAsync(root, ct, "checkout", "--", full).ConfigureAwait(false);
        var done = command.Action switch
        {
            GitReviewAction.Stage => "Staged",
            GitReviewAction.Unstage => "Unstaged",
            _ => "Undid the working change of",
        };
        return new GitReviewOutcome($"{done} {what}.");
    }

    private async Task ApplyHunkAsync(string root, string diff, GitReviewHunk hunk, GitReviewAction action, CancellationToken ct)
    {
        // The patch is the file header (everything before the first hunk) followed by the one
        // chosen hunk.
        var header = diff[..diff.IndexOf("\n@@", StringComparison.Ordinal)] + "\n";
        Directory.CreateDirectory(folder);
        // A fresh name per patch keeps concurrent applies from overwriting each other.
        var patch = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".patch");
        await File.WriteAllTextAsync(patch, header + hunk.Text, ct).ConfigureAwait(false);
        try
        {
            // Stage applies the hunk to the index and Unstage reverses it there. Undo reverses the
            // unstaged hunk in the working file, which puts back the index's text for that hunk.
            string[] args = action switch
            {
                GitReviewAction.Stage => ["apply", "--cached", patch],
                GitReviewAction.Unstage => ["apply", "--cached", "-R", patch],
                _ => ["apply", "-R", patch],
            };
            await AgentWorktrees.GitAsync(root, ct, args).ConfigureAwait(false);
        }
        finally
        {
            // The patch is removed whether or not git applies it.
            File.Delete(patch);
        }
    }

    private static async Task<GitReviewDiff> DiffAsync(CodingWorkspace workspace, GitReviewRevision revision, GitReviewSide side, CancellationToken ct)
    {
        var root = workspace.FullRoot;
        var full = Resolve(root, revision.Path);
        var untracked = revision.IndexEntry is null;
        string text;
        // Git diff does not show untracked files, so their unstaged diff is built here as
        // all-added lines. An absent file gives an empty diff.
        if (side == GitReviewSide.Unstaged && untracked)
            text = revision.WorktreeHash is null ? "" : Added(revision.Path, await File.ReadAllLinesAsync(full, ct).ConfigureAwait(false));
        else
        {
            List<string> args = ["diff", "--no-color"];
            if (side == GitReviewSide.Staged) args.Add("--cached");
            args.Add("--");
            // With the old path included, a staged rename shows as one change.
            if (side == GitReviewSide.Staged && revision.OriginalPath is { } original) args.Add(Resolve(root, original));
            args.Add(full);
            text = await AgentWorktrees.GitAsync(root, ct, [.. args]).ConfigureAwait(false);
        }
        if (text.Length == 0)
            return new GitReviewDiff(side, "", [], [], false, null, false);
        var truncated = text.Length > MaxCharacters;
        if (truncated) text = text[..MaxCharacters];
        var binary = text.Contains("\nBinary files ", StringComparison.Ordinal) || text.StartsWith("Binary files ", StringComparison.Ordinal);
        // A cut diff can end mid-hunk, so truncated or binary diffs offer whole-file actions only.
        var hunks = binary || truncated ? [] : Hunks(text);
        GitReviewAction[] actions = side == GitReviewSide.Staged ? [GitReviewAction.Unstage] : [GitReviewAction.Stage, GitReviewAction.Undo];
        string? limitation = binary ? "This is a binary change; it has no text diff."
            : truncated ? "The diff is too large to show whole, so it can only be acted on as a whole file."
            : null;
        // A file new to git, or a rename, has no base for a single hunk to apply to.
        var canApplyHunks = hunks.Count > 0 && !untracked && revision.OriginalPath is null;
        return new GitReviewDiff(side, text, hunks, actions, truncated, limitation, canApplyHunks);
    }

    private static IReadOnlyList<GitReviewHunk> Hunks(string diff)
    {
        var starts = new List<int>();
        if (diff.StartsWith("@@", StringComparison.Ordinal)) starts.Add(0);
        for (var at = diff.IndexOf("\n@@", StringComparison.Ordinal); at >= 0; at = diff.IndexOf("\n@@", at + 1, StringComparison.Ordinal))
            starts.Add(at + 1);
        // Each hunk runs from its @@ line to the next one or to the end. Its id is the first 16
        // hex characters of the SHA-256 of its text, so a reread gives the same id only for
        // unchanged text, and identical hunks share an id.
        return starts.Select((start, index) => diff[start..(index + 1 < starts.Count ? starts[index + 1] : diff.Length)])
            .Select(text => new GitReviewHunk(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16], text))
            .ToArray();
    }

    private static string Added(string path, string[] lines)
    {
        var text = new StringBuilder()
            .Append("--- /dev/null\n+++ b/").Append(path.Replace('\\', '/')).Append('\n')
            .Append("@@ -0,0 +1,").Append(lines.Length).Append(" @@\n");
        foreach (var line in lines) text.Append('+').Append(line).Append('\n');
        return text.ToString();
    }

    private static async Task<string?> TryGitAsync(string root, CancellationToken ct, params string[] args)
    {
        try { return await AgentWorktrees.GitAsync(root, ct, args).ConfigureAwait(false); }
        catch (InvalidOperationException) { return null; }
    }

    private static string Resolve(string root, string path)
    {
        var full = Path.GetFullPath(path, root);
        // The trailing separator stops a sibling such as "/repo2" passing for root "/repo". The
        // root itself is refused too.
        return full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? full
            : throw new InvalidOperationException($"{path} is outside the checkout.");
    }
}
