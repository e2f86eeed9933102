using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Tools;

/// <summary>The diff of one changed file, cut at a size limit.</summary>
/// <param name="Diff">The unified diff: staged changes first, then the working tree's.</param>
/// <param name="Truncated">True when the diff was cut.</param>
public sealed record WorkingTreeFileDiff(string Diff, bool Truncated);

/// <summary>
/// Reads a checkout's git status and per-file diffs for the change review, through git's own
/// argument vector (no shell, nothing written). A null working directory reads the configured
/// repository root.
/// </summary>
public sealed partial class WorkingTreeChangesReader(IOptions<CodingOptions> options)
{
    private const int MaxCharacters = 200_000;

    /// <summary>
    /// The branch, its upstream and how far apart they are, and every changed file; a checkout git
    /// cannot read gives an output that carries the error.
    /// </summary>
    public async Task<GitStatusTool.Output> GetStatusAsync(string? workingDirectory, CancellationToken ct)
    {
        string text;
        try
        {
            text = await AgentWorktrees.GitAsync(Root(workingDirectory), ct,
                "status", "--porcelain=v1", "--branch", "--untracked-files=all").ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            return new GitStatusTool.Output(null, []) { Error = error.Message };
        }
        var status = GitStatusTool.Parse(text);
        var head = text.Split('\n').FirstOrDefault(line => line.StartsWith("## ", StringComparison.Ordinal));
        var dots = head?.IndexOf("...", StringComparison.Ordinal) ?? -1;
        if (head is null || dots < 0)
            return status;
        var tracking = head[(dots + 3)..].Trim();
        var counts = Tracking().Match(tracking);
        return status with
        {
            Upstream = tracking.Split(' ', 2)[0],
            Ahead = counts.Groups["ahead"].Success ? int.Parse(counts.Groups["ahead"].Value) : 0,
            Behind = counts.Groups["behind"].Success ? int.Parse(counts.Groups["behind"].Value) : 0,
        };
    }

    /// <summary>
    /// The diff of <paramref name="path"/>: an untracked file (status <c>??</c>) shows whole as
    /// added; any other shows its staged diff, then its working-tree diff.
    /// </summary>
    public async Task<WorkingTreeFileDiff> GetFileDiffAsync(string? workingDirectory, string path, string status, CancellationToken ct)
    {
        var root = Root(workingDirectory);
        var full = Path.GetFullPath(path, root);
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException($"{path} is outside the checkout.");
        string diff;
        if (status == "??")
        {
            var lines = File.Exists(full) ? await File.ReadAllLinesAsync(full, ct).ConfigureAwait(false) : [];
            var added = new StringBuilder()
                .Append("--- /dev/null\n+++ b/").Append(path.Replace('\\', '/')).Append('\n')
                .Append("@@ -0,0 +1,").Append(lines.Length).Append(" @@\n");
            foreach (var line in lines)
                added.Append('+').Append(line).Append('\n');
            diff = added.ToString();
        }
        else
        {
            diff = await AgentWorktrees.GitAsync(root, ct, "diff", "--no-color", "--cached", "--", full).ConfigureAwait(false)
                + await AgentWorktrees.GitAsync(root, ct, "diff", "--no-color", "--", full).ConfigureAwait(false);
        }
        return diff.Length <= MaxCharacters ? new(diff, false) : new(diff[..MaxCharacters], true);
    }

    /// <summary>
    /// SHA-256 (hex) of <paramref name="path"/>'s committed bytes at HEAD (its name before a rename when
    /// <paramref name="originalPath"/> is set; null when HEAD has none) and of its working-tree bytes (null when absent).
    /// </summary>
    public async Task<(string? Previous, string? Current)> GetFileHashesAsync(
        string? workingDirectory, string path, string? originalPath, CancellationToken ct)
    {
        var root = Root(workingDirectory);
        var (exit, committed, _) = await TaskWorktrees.RunAsync(root, ct, null,
            "show", "HEAD:" + (originalPath ?? path).Replace('\\', '/')).ConfigureAwait(false);
        var full = Path.GetFullPath(path, root);
        return (exit == 0 ? Convert.ToHexString(SHA256.HashData(committed)) : null,
            File.Exists(full) ? Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false))) : null);
    }

    private string Root(string? workingDirectory) =>
        Path.GetFullPath(workingDirectory ?? options.Value.RepositoryRoot);

    [GeneratedRegex(@"\[(?:ahead (?<ahead>\d+))?(?:, )?(?:behind (?<behind>\d+))?\]")]
    private static partial Regex Tracking();
}
