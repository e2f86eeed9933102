namespace SydeTor.Coding.Extensions;

/// <summary>Where extension files live and how their Markdown headers are read.</summary>
public static class ExtensionFiles
{
    /// <summary>Repository folders searched in order; the first one that declares a name wins.</summary>
    public static readonly string[] RepositoryFolders = [".milevan", ".claude"];

    /// <summary>A short label of where an extension came from, for lists.</summary>
    public static string Label(ExtensionSource source) => source switch
    {
        ExtensionSource.Repository => "repository",
        ExtensionSource.User => "your data folder",
        _ => "built in",
    };

    /// <summary>
    /// Splits a Markdown file into its front matter (<c>key: value</c> lines between <c>---</c>
    /// lines at the top, keys lowercased) and its body.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> Header, string Body) ReadMarkdown(string text)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var normalized = text.Replace("\r\n", "\n");
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
            return (header, normalized.Trim());
        var end = normalized.IndexOf("\n---", 4, StringComparison.Ordinal);
        if (end < 0)
            return (header, normalized.Trim());
        foreach (var line in normalized[4..end].Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                header[line[..colon].Trim()] = line[(colon + 1)..].Trim().Trim('"', '\'');
        }
        var bodyStart = normalized.IndexOf('\n', end + 4);
        return (header, bodyStart < 0 ? "" : normalized[(bodyStart + 1)..].Trim());
    }

    /// <summary>The first non-empty line of <paramref name="body"/> without Markdown heading marks, at most 120 characters.</summary>
    public static string FirstLine(string body)
    {
        var line = body.Split('\n').Select(l => l.Trim().TrimStart('#').Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return line.Length <= 120 ? line : line[..117] + "...";
    }
}
