using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Prompting;

/// <summary>A file or folder an <c>@path</c> token named and the message now carries.</summary>
/// <param name="RelativePath">Its path under the workspace root, with forward slashes.</param>
/// <param name="IsDirectory">True for a folder (its listing is attached, not its files).</param>
public sealed record FileMention(string RelativePath, bool IsDirectory);

/// <summary>A message with its <c>@path</c> mentions resolved.</summary>
/// <param name="LaneMessage">The message as the model receives it: the text, then each attached file or listing.</param>
/// <param name="Mentions">What was attached, in the order named.</param>
/// <param name="Notes">What could not be attached, and why.</param>
public sealed record FileMentionExpansion(string LaneMessage, IReadOnlyList<FileMention> Mentions, IReadOnlyList<string> Notes)
{
    /// <summary>Every mention as a context source: attached ones can be left out by their key, skipped ones say why.</summary>
    public IReadOnlyList<ContextSourceView> Sources { get; init; } = Array.Empty<ContextSourceView>();
}

/// <summary>
/// Resolves <c>@path</c> tokens (at the start of the message or after a blank) against a workspace
/// root: a file's text or a folder's listing is attached to the message so the model grounds in
/// the real content. Paths outside the root, missing, binary or too large are left as written and
/// noted.
/// </summary>
public static partial class FileMentions
{
    private const int MaxFileCharacters = 100_000;
    private const int MaxListing = 200;

    /// <summary>The path of an <c>@path</c> token that opens <paramref name="text"/>; null when it opens with none.</summary>
    public static string? LeadingReference(string text)
    {
        var match = Token().Match(text);
        return match.Success && match.Index == 0 ? Trim(match.Groups["path"].Value) : null;
    }

    /// <summary>Resolves the message's mentions under <paramref name="root"/>; with no root, nothing is attached.
    /// A file or folder whose key <paramref name="attach"/> refuses is listed as excluded and not attached.</summary>
    public static FileMentionExpansion Expand(string message, string? root, Func<string, bool>? attach = null)
    {
        var mentions = new List<FileMention>();
        var notes = new List<string>();
        var sources = new List<ContextSourceView>();
        if (root is null || !message.Contains('@'))
            return new FileMentionExpansion(message, mentions, notes);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var attached = new StringBuilder();
        foreach (Match match in Token().Matches(message))
        {
            var path = Trim(match.Groups["path"].Value);
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path, full));
            var relative = Path.GetRelativePath(full, target).Replace('\\', '/');
            if (mentions.Any(m => m.RelativePath == relative))
                continue;
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                notes.Add($"{path} is outside the workspace, so it was not attached.");
                sources.Add(new ContextSourceView("File", "Skipped: outside the workspace", Label: path));
            }
            else if (attach is not null && (Directory.Exists(target) ? "folder:" : "file:") + relative is var key
                && (Directory.Exists(target) || File.Exists(target)) && !attach(key))
            {
                sources.Add(new ContextSourceView(Directory.Exists(target) ? "Folder" : "File", "Excluded", key, relative));
            }
            else if (Directory.Exists(target))
            {
                var entries = Directory.EnumerateFileSystemEntries(target).Order(StringComparer.Ordinal)
                    .Select(e => Path.GetFileName(e) + (Directory.Exists(e) ? "/" : "")).Take(MaxListing + 1).ToList();
                var listing = string.Join("\n", entries.Take(MaxListing)) + (entries.Count > MaxListing ? "\n..." : "");
                attached.Append($"\n\n<directory path=\"{relative}/\">\n{listing}\n</directory>");
                mentions.Add(new FileMention(relative, true));
                sources.Add(new ContextSourceView("Folder", "Included", "folder:" + relative, relative, listing.Length));
            }
            else if (File.Exists(target))
            {
                var text = File.ReadAllText(target);
                if (text.Contains('\0'))
                {
                    notes.Add($"{relative} is a binary file, so it was not attached.");
                    sources.Add(new ContextSourceView("File", "Skipped: binary", Label: relative));
                    continue;
                }
                if (text.Length > MaxFileCharacters)
                {
                    notes.Add($"{relative} is larger than {MaxFileCharacters} characters, so it was not attached.");
                    sources.Add(new ContextSourceView("File", "Skipped: too large", Label: relative, Characters: text.Length));
                    continue;
                }
                attached.Append($"\n\n<file path=\"{relative}\">\n{text}\n</file>");
                mentions.Add(new FileMention(relative, false));
                sources.Add(new ContextSourceView("File", "Included", "file:" + relative, relative, text.Length,
                    StartLine: 1, EndLine: text.Split('\n').Length));
            }
            else
            {
                notes.Add($"{relative} does not exist, so it was not attached.");
                sources.Add(new ContextSourceView("File", "Skipped: missing", Label: relative));
            }
        }
        return new FileMentionExpansion(message + attached, mentions, notes) { Sources = sources };
    }

    /// <summary><see cref="Expand"/> off the calling thread.</summary>
    public static Task<FileMentionExpansion> ExpandAsync(string message, string? root, CancellationToken cancellationToken = default,
        Func<string, bool>? attach = null)
        => Task.Run(() => Expand(message, root, attach), cancellationToken);

    /// <summary>Sentence punctuation right after a path is not part of it.</summary>
    private static string Trim(string path) => path.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '"', '\'');

    [GeneratedRegex(@"(?<=^|\s)@(?<path>[^\s@]+)")]
    private static partial Regex Token();
}
