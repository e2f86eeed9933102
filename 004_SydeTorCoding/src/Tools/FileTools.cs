/*
 * Three workspace file tools, each resolving its path argument through CodingToolWorkspace so
 * nothing outside the root is touched. EditFileTool splices literal text into one file or creates
 * a new file, refusing missing or ambiguous targets before any write. Only EditFileTool is given
 * the sandbox options, so only its paths are also checked against protected data. GrepTool walks
 * the files and tests each line against a regular expression, while GlobTool filters the same walk
 * by a glob; both skip the .git, bin, obj and node_modules folders.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Tools;

/// <summary>
/// code.edit_file: replaces an exact piece of a file's text, or creates the file when no old text
/// is given and it does not exist yet.
/// </summary>
public sealed class EditFileTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null, IOptions<SandboxOptions>? sandbox = null)
{
    public sealed record Input(string Path, string OldText, string NewText, bool ReplaceAll = false);

    public sealed record Output(string Path, int Replacements);

    private readonly CodingToolWorkspace _workspace = new(options, turns, sandbox?.Value);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "code.edit_file", "coding",
        "Replace the exact text OldText with NewText in a workspace file (once, or every occurrence with ReplaceAll). An empty OldText creates a new file.",
        ToolCostClass.Free, ToolSideEffect.LocalWrite, EditAsync);

    public async Task<Output> EditAsync(Input input, CancellationToken ct)
    {
        var path = _workspace.Resolve(input.Path);
        // An empty OldText means create: an existing file is never overwritten, and missing parent
        // folders are made first.
        if (string.IsNullOrEmpty(input.OldText))
        {
            if (File.Exists(path))
                throw new ToolCallNotDispatchedException($"{input.Path} exists; give the text to replace.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, input.NewText, ct).ConfigureAwait(false);
            return new Output(_workspace.Relative(path), 1);
        }

        if (!File.Exists(path))
            throw new ToolCallNotDispatchedException($"{input.Path} does not exist.");
        var text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // Counting through an escaped pattern matches OldText literally and counts non-overlapping
        // hits, the same hits the ordinal Replace below rewrites.
        var count = Regex.Matches(text, Regex.Escape(input.OldText)).Count;
        if (count == 0)
            throw new ToolCallNotDispatchedException($"The text to replace was not found in {input.Path}.");
        // Example: text "abcabc" with OldText "bc" gives count 2, so the call is refused without
        // ReplaceAll; with it, NewText "X" yields "aXaX" and Replacements is 2.
        if (count > 1 && !input.ReplaceAll)
            throw new ToolCallNotDispatchedException($"The text to replace occurs {count} times in {input.Path}; give more context or set ReplaceAll.");
        // The single-replacement branch splices NewText around the first ordinal occurrence, which
        // is the only one once count is 1.
        var edited = input.ReplaceAll
            ? text.Replace(input.OldText, input.NewText, StringComparison.Ordinal)
            : text[..text.IndexOf(input.OldText, StringComparison.Ordinal)] + input.NewText
              + text[(text.IndexOf(input.OldText, StringComparison.Ordinal) + input.OldText.Length)..];
        await File.WriteAllTextAsync(path, edited, ct).ConfigureAwait(false);
        return new Output(_workspace.Relative(path), input.ReplaceAll ? count : 1);
    }
}

/// <summary>code.grep: lines of workspace files that match a regular expression.</summary>
public sealed class GrepTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(string Pattern, string? Path = null, string? Glob = null, bool IgnoreCase = false, int MaxResults = 200);

    public sealed record Match(string Path, int Line, string Text);

    public sealed record Output(IReadOnlyList<Match> Matches, bool Truncated);

    /// <summary>
    /// Built without sandbox options, so read paths are checked only against the workspace root.
    /// </summary>
    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "code.grep", "coding",
        "Search workspace files for a regular expression; returns matching lines with their file and line number.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, SearchAsync);

    public async Task<Output> SearchAsync(Input input, CancellationToken ct)
    {
        // Each match attempt is limited to two seconds; a slower pattern raises
        // RegexMatchTimeoutException and ends the search.
        var regex = new Regex(input.Pattern, input.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromSeconds(2));
        var start = _workspace.Resolve(input.Path);
        // A file path searches just that file; a folder is walked with all its subfolders.
        var files = File.Exists(start) ? [start] : CodingToolWorkspace.Files(start);
        // The glob is tested against the root-relative path, not the path relative to Path as in
        // GlobTool.
        var glob = input.Glob is { Length: > 0 } pattern ? new Matcher().AddInclude(pattern) : null;
        // MaxResults below 1 becomes 1, and above 2000 becomes 2000.
        var max = Math.Clamp(input.MaxResults, 1, 2_000);
        var matches = new List<Match>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var relative = _workspace.Relative(file);
            if (glob is not null && !glob.Match(relative).HasMatches)
                continue;
            var number = 0;
            foreach (var line in await File.ReadAllLinesAsync(file, ct).ConfigureAwait(false))
            {
                number++;
                // A NUL character marks the file as binary: the rest of that file is skipped, but
                // matches already found in it stay.
                if (line.Contains('\0'))
                    break;
                if (!regex.IsMatch(line))
                    continue;
                // Truncated is set only when a match exists past the limit: with max 2, two
                // matches return false, three return the first two and true.
                if (matches.Count == max)
                    return new Output(matches, true);
                // Long lines are cut to their first 400 characters; Line counts from 1.
                matches.Add(new Match(relative, number, line.Length <= 400 ? line : line[..400]));
            }
        }
        return new Output(matches, false);
    }
}

/// <summary>code.glob: workspace files whose path matches a glob pattern.</summary>
public sealed class GlobTool(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns = null)
{
    public sealed record Input(string Pattern, string? Path = null);

    public sealed record Output(IReadOnlyList<string> Paths);

    private readonly CodingToolWorkspace _workspace = new(options, turns);

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        "code.glob", "coding", "List workspace files matching a glob pattern such as src/**/*.cs.",
        ToolCostClass.Free, ToolSideEffect.ReadOnly, (input, _) => Task.FromResult(Find(input)));

    public Output Find(Input input)
    {
        var start = _workspace.Resolve(input.Path);
        var matcher = new Matcher().AddInclude(input.Pattern);
        return new Output(CodingToolWorkspace.Files(start)
            .Where(file => matcher.Match(start, file).HasMatches)
            .Select(_workspace.Relative)
            .Order(StringComparer.Ordinal)
            .ToList());
    }
}
