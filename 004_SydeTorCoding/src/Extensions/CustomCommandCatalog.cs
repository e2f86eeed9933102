using System.Text.RegularExpressions;

namespace SydeTor.Coding.Extensions;

/// <summary>A slash command written as a Markdown prompt: <c>/name</c> sends its body, with the arguments filled in.</summary>
public sealed record CustomCommand(string Name, string Description, string Path, ExtensionSource Source, string Body, string? ArgumentHint = null);

/// <summary>
/// Finds custom commands: <c>*.md</c> files in the repository's <c>.milevan/commands</c> and
/// <c>.claude/commands</c> and in <c>commands/</c> of the data folder. A file in a subfolder is named
/// <c>folder:name</c>. The repository wins over the data folder, and built-in command names always win.
/// </summary>
public static partial class CustomCommandCatalog
{
    private const int MaxFileBytes = 64 * 1024;

    public static IReadOnlyList<CustomCommand> Discover(string? repositoryRoot, string? dataRoot, IEnumerable<string>? builtInCommands = null)
    {
        var reserved = new HashSet<string>((builtInCommands ?? []).Select(n => n.TrimStart('/')), StringComparer.OrdinalIgnoreCase);
        var found = new Dictionary<string, CustomCommand>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(repositoryRoot))
        {
            foreach (var folder in ExtensionFiles.RepositoryFolders)
                Scan(Path.Combine(repositoryRoot, folder, "commands"), ExtensionSource.Repository, found, reserved);
        }
        if (!string.IsNullOrWhiteSpace(dataRoot))
            Scan(Path.Combine(dataRoot, "commands"), ExtensionSource.User, found, reserved);
        return found.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The command named <paramref name="name"/> (with or without its slash), ignoring case.</summary>
    public static CustomCommand? Find(IEnumerable<CustomCommand> commands, string name)
        => commands.FirstOrDefault(c => string.Equals(c.Name, name.TrimStart('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>Splits <c>/name arguments</c>; false when the text is not a slash command.</summary>
    public static bool TryParseInvocation(string text, out string name, out string arguments)
    {
        var match = Invocation().Match(text ?? "");
        name = match.Success ? match.Groups["name"].Value : "";
        arguments = match.Success ? match.Groups["args"].Value.Trim() : "";
        return match.Success;
    }

    private static void Scan(string directory, ExtensionSource source, Dictionary<string, CustomCommand> found, HashSet<string> reserved)
    {
        if (!Directory.Exists(directory))
            return;
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(directory, "*.md", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(directory, file);
            var name = Path.ChangeExtension(relative, null).Replace(Path.DirectorySeparatorChar, ':').Replace('/', ':');
            if (!ValidName().IsMatch(name) || reserved.Contains(name) || found.ContainsKey(name))
                continue;
            try
            {
                if (new FileInfo(file).Length > MaxFileBytes)
                    continue;
                var (header, body) = ExtensionFiles.ReadMarkdown(File.ReadAllText(file));
                var description = header.TryGetValue("description", out var d) && d.Length > 0 ? d : ExtensionFiles.FirstLine(body);
                found[name] = new CustomCommand(name, description, file, source, body, header.GetValueOrDefault("argument-hint"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file offers no command.
            }
        }
    }

    [GeneratedRegex(@"^/(?<name>[A-Za-z0-9][A-Za-z0-9_:\-]*)(?:\s+(?<args>[\s\S]*))?$")]
    private static partial Regex Invocation();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_:\-]*$")]
    private static partial Regex ValidName();
}

/// <summary>Turns a custom command and its arguments into the prompt that is sent.</summary>
public static partial class CustomCommandExpander
{
    /// <summary>
    /// Replaces <c>$ARGUMENTS</c> with all arguments and <c>$1</c>..<c>$9</c> with single words;
    /// a body that uses neither gets non-empty arguments appended after a blank line.
    /// </summary>
    public static string Expand(CustomCommand command, string? arguments)
    {
        var all = (arguments ?? "").Trim();
        var words = all.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var usesArguments = command.Body.Contains("$ARGUMENTS", StringComparison.Ordinal) || Positional().IsMatch(command.Body);
        var body = Positional().Replace(command.Body.Replace("$ARGUMENTS", all, StringComparison.Ordinal),
            m => int.Parse(m.Groups[1].Value) is var i && i <= words.Length ? words[i - 1] : "");
        return usesArguments || all.Length == 0 ? body : $"{body}\n\n{all}";
    }

    [GeneratedRegex(@"\$([1-9])")]
    private static partial Regex Positional();
}
