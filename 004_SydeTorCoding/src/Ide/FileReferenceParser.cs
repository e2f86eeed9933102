namespace SydeTor.Coding.Ide;

/// <summary>Reads a file reference as the chat shows it: <c>path</c>, <c>path:line</c> or <c>path:line:column</c>.</summary>
public static class FileReferenceParser
{
    /// <summary>Whether <paramref name="text"/> is a file reference; <paramref name="target"/> holds it when it is.</summary>
    public static bool TryParse(string? text, out EditorTarget target)
    {
        target = null!;
        var value = text?.Trim().Trim('`', '"', '\'');
        if (string.IsNullOrEmpty(value) || value.Contains("://")) return false;
        var parts = value.Split(':');
        int? line = null, column = null;
        var end = parts.Length;
        if (end > 1 && int.TryParse(parts[end - 1], out var last) && last > 0)
        {
            end--;
            if (end > 1 && int.TryParse(parts[end - 1], out var previous) && previous > 0) { end--; line = previous; column = last; }
            else line = last;
        }
        var path = string.Join(':', parts[..end]);
        if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Any(char.IsWhiteSpace)) return false;
        target = new EditorTarget(path, line, column);
        return true;
    }
}
