using System.Text.Json;

namespace SydeTor.Coding.Ide;

/// <summary>The local files a tool call names, for the chat's open-in-editor cards.</summary>
public static class ToolFileReferences
{
    private static readonly HashSet<string> PathNames = new(StringComparer.OrdinalIgnoreCase) { "path", "file", "file_path", "filePath", "paths", "files" };

    /// <summary>
    /// The files named by the call's input (<c>path</c>, <c>file</c>, <c>file_path</c> and their lists, at any
    /// depth), each once, with the first line the result gives for it as <c>path:line</c>.
    /// </summary>
    public static IReadOnlyList<EditorTarget> Extract(string inputJson, string? result)
    {
        var paths = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(inputJson);
            Collect(document.RootElement, null, paths);
        }
        catch (JsonException)
        {
            return [];
        }
        return paths.Distinct(StringComparer.Ordinal).Select(path => new EditorTarget(path, FirstLine(path, result))).ToList();
    }

    private static void Collect(JsonElement element, string? name, List<string> paths)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject()) Collect(property.Value, property.Name, paths);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) Collect(item, name, paths);
                break;
            case JsonValueKind.String when name is not null && PathNames.Contains(name) && element.GetString() is { Length: > 0 } path && !path.Contains("://"):
                paths.Add(path);
                break;
        }
    }

    private static int? FirstLine(string path, string? result)
    {
        if (string.IsNullOrEmpty(result)) return null;
        foreach (var line in result.AsSpan().EnumerateLines())
        {
            if (!line.StartsWith(path + ":", StringComparison.Ordinal)) continue;
            var rest = line[(path.Length + 1)..];
            var end = rest.IndexOf(':');
            if (int.TryParse(end < 0 ? rest : rest[..end], out var number) && number > 0) return number;
        }
        return null;
    }
}
