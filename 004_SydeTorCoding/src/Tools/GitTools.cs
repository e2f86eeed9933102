/*
 * Four git tools for the workspace checkout, each passing the workspace root and an argument list
 * to AgentWorktrees.GitAsync and shaping its text output into a record. Any path argument goes
 * through CodingToolWorkspace.Resolve, so it must lie inside the root, and is placed after "--" so
 * git never reads it as an option or revision. GitStatusTool parses porcelain output in the static
 * Parse, GitDiffTool caps the diff text, GitCommitTool stages, commits and then reads the new
 * head, and GitLogTool splits a custom log format into fields.
 */
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Tools;

/// <summary>git.status: the branch and every changed file of the workspace checkout.</summary>
public sealed class GitStatusTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input;

    /// <summary>One changed file: its path, the two-letter short status (index, then worktree), and the path it was renamed from.</summary>
    public sealed record Entry(string Path, string Status, string? OriginalPath = null);

    public sealed record Output(string? Branch, IReadOnlyList<Entry> Entries)
    {
        /// <summary>The branch's upstream, when it has one.</summary>
        public string? Upstream { get; init; }

        /// <summary>Commits the branch has that its upstream lacks.</summary>
        public int Ahead { get; init; }

        /// <summary>Commits the upstream has that the branch lacks.</summary>
        public int Behind { get; init; }

        /// <summary>Why the status could not be read; the other members are then empty.</summary>
        public string? Error { get; init; }
    }

    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "git.status", "coding", "Show the current branch and the changed, staged and untracked files.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, (_, ct) => StatusAsync(ct));

    public async Task<Output> StatusAsync(CancellationToken ct)
    {
        // Porcelain v1 is git's stable machine format; --branch adds the "## " header line Parse
        // reads, and --untracked-files=all lists each untracked file rather than its folder.
        var text = await AgentWorktrees.GitAsync(_workspace.Root, ct, "status", "--porcelain=v1", "--branch", "--untracked-files=all")
            .ConfigureAwait(false);
        return Parse(text);
    }

    /// <summary>Reads <c>git status --porcelain=v1 --branch</c> output.</summary>
    internal static Output Parse(string text)
    {
        string? branch = null;
        var entries = new List<Entry>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                // Only the text before "..." names the local branch: "## main...origin/main [ahead
                // 1]" gives "main"; the upstream and counts after it are not read here.
                var head = line[3..].Split("...", 2)[0].Trim();
                // A detached HEAD gives a null branch, and a repository without commits reports
                // "No commits yet on main", which is reduced to "main".
                branch = head.StartsWith("HEAD (no branch)", StringComparison.Ordinal) ? null
                    : head.StartsWith("No commits yet on ", StringComparison.Ordinal) ? head["No commits yet on ".Length..]
                    : head;
                continue;
            }
            // An entry needs the two status letters, a space and at least one path character.
            if (line.Length < 4)
                continue;
            var status = line[..2];
            // The status columns are fixed: "R  old.txt -> new.txt" gives status "R " and, split
            // at the arrow, Path "new.txt" with OriginalPath "old.txt"; a trailing carriage return
            // from CRLF output is removed.
            var path = line[3..].TrimEnd('\r');
            var arrow = path.IndexOf(" -> ", StringComparison.Ordinal);
            entries.Add(arrow >= 0
                ? new Entry(Unquote(path[(arrow + 4)..]), status, Unquote(path[..arrow]))
                : new Entry(Unquote(path), status));
        }
        return new Output(branch, entries);
    }

    /// <summary>
    /// Git quotes paths that hold special characters; the quotes are stripped and the backslash
    /// escapes undone with Regex.Unescape.
    /// </summary>
    private static string Unquote(string path) =>
        path.Length > 1 && path[0] == '"' && path[^1] == '"' ? System.Text.RegularExpressions.Regex.Unescape(path[1..^1]) : path;
}

/// <summary>git.diff: the working-tree or staged diff of the checkout, optionally of one path.</summary>
public sealed class GitDiffTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(bool Staged = false, string? Path = null);

    public sealed record Output(string Diff, bool Truncated);

    private const int MaxCharacters = 200_000;
    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "git.diff", "coding", "Show the unstaged (or, with Staged, the staged) changes of the checkout.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, DiffAsync);

    public async Task<Output> DiffAsync(Input input, CancellationToken ct)
    {
        var args = new List<string> { "diff", "--no-color" };
        if (input.Staged)
            args.Add("--cached");
        if (input.Path is { Length: > 0 } path)
            args.AddRange(["--", _workspace.Resolve(path)]);
        var diff = await AgentWorktrees.GitAsync(_workspace.Root, ct, [.. args]).ConfigureAwait(false);
        // Diffs over 200,000 characters keep their first 200,000 and set Truncated.
        return diff.Length <= MaxCharacters ? new Output(diff, false) : new Output(diff[..MaxCharacters], true);
    }
}

/// <summary>git.commit: stages the given paths (or every change) and commits them.</summary>
public sealed class GitCommitTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(string Message, IReadOnlyList<string>? Paths = null);

    public sealed record Output(string Commit, string Summary);

    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "git.commit", "coding", "Commit the given paths, or every change when none are given, with a message.",
        ToolCostClass.Free, ToolSideEffect.GitWrite, CommitAsync);

    public async Task<Output> CommitAsync(Input input, CancellationToken ct)
    {
        // An empty or blank message is refused before anything is staged.
        if (string.IsNullOrWhiteSpace(input.Message))
            throw new ToolCallNotDispatchedException("Write a commit message.");
        var root = _workspace.Root;
        // Given paths are resolved and staged in one add after "--"; with none, add -A stages
        // every change, deletions and untracked files included.
        if (input.Paths is { Count: > 0 } paths)
            await AgentWorktrees.GitAsync(root, ct, ["add", "--", .. paths.Select(_workspace.Resolve)]).ConfigureAwait(false);
        else
            await AgentWorktrees.GitAsync(root, ct, "add", "-A").ConfigureAwait(false);
        var summary = await AgentWorktrees.GitAsync(root, ct, "commit", "-m", input.Message).ConfigureAwait(false);
        // Read after the commit, so HEAD names the commit just made; both outputs are trimmed of
        // surrounding whitespace such as the trailing newline.
        var commit = await AgentWorktrees.GitAsync(root, ct, "rev-parse", "HEAD").ConfigureAwait(false);
        return new Output(commit.Trim(), summary.Trim());
    }
}

/// <summary>git.log: the latest commits of the checkout, optionally of one path.</summary>
public sealed class GitLogTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(int Count = 20, string? Path = null);

    public sealed record Commit(string Sha, string Author, DateTimeOffset Date, string Subject);

    public sealed record Output(IReadOnlyList<Commit> Commits);

    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "git.log", "coding", "List the latest commits (sha, author, date, subject).",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, LogAsync);

    public async Task<Output> LogAsync(Input input, CancellationToken ct)
    {
        // The fields are the full hash, author name, strict ISO 8601 author date and subject,
        // joined by the 0x1F unit separator; Count is clamped to 1..500.
        var args = new List<string> { "log", "--format=%H%x1f%an%x1f%aI%x1f%s", "-n", Math.Clamp(input.Count, 1, 500).ToString() };
        if (input.Path is { Length: > 0 } path)
            args.AddRange(["--", _workspace.Resolve(path)]);
        var text = await AgentWorktrees.GitAsync(_workspace.Root, ct, [.. args]).ConfigureAwait(false);
        // Lines that do not split into exactly four fields are dropped, so a subject containing
        // 0x1F leaves its commit out; dates are parsed with their offset under the invariant
        // culture.
        return new Output(text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\x1f'))
            .Where(fields => fields.Length == 4)
            .Select(fields => new Commit(fields[0], fields[1], DateTimeOffset.Parse(fields[2], System.Globalization.CultureInfo.InvariantCulture), fields[3]))
            .ToList());
    }
}
