using System.Text.Json.Nodes;

namespace SydeTor.Coding.Files;

/// <summary>
/// The files a job's successful file tools changed, newest first, one entry a file. Not thread-safe:
/// the caller records and reads under its own lock.
/// </summary>
public sealed class LiveFileActivityTracker
{
    private const int Limit = 50;

    private readonly List<LiveFileChange> _changes = new();

    /// <summary>
    /// Records the file that a completed <paramref name="toolName"/> call changed, read from its
    /// <paramref name="input"/>; calls of other tools, and inputs without a path, change nothing.
    /// </summary>
    public void Record(string toolName, JsonObject? input, string? workspaceRoot, DateTime changedUtc)
    {
        if (input is null || !FileTool(toolName) || Text(input, "path") is not { Length: > 0 } path)
            return;
        var full = workspaceRoot is null ? path : Path.GetFullPath(path, workspaceRoot);
        var shown = workspaceRoot is null ? path : Path.GetRelativePath(workspaceRoot, full);
        if (shown.StartsWith("..", StringComparison.Ordinal)) shown = full;
        var kind = workspaceRoot is not null && !File.Exists(full) ? LiveFileChangeKind.Deleted
            : toolName.Equals("code.edit_file", StringComparison.OrdinalIgnoreCase)
              && string.IsNullOrEmpty(Text(input, "oldText")) ? LiveFileChangeKind.Created
            : LiveFileChangeKind.Updated;
        var index = _changes.FindIndex(c => c.Path == shown);
        // A file the job created stays Created while the job goes on editing it.
        if (index >= 0)
        {
            if (_changes[index].Kind == LiveFileChangeKind.Created && kind == LiveFileChangeKind.Updated)
                kind = LiveFileChangeKind.Created;
            _changes.RemoveAt(index);
        }
        _changes.Insert(0, new LiveFileChange(shown, kind, changedUtc));
        if (_changes.Count > Limit) _changes.RemoveAt(_changes.Count - 1);
    }

    /// <summary>The changed files, newest first.</summary>
    public IReadOnlyList<LiveFileChange> Snapshot() => _changes.ToArray();

    private static bool FileTool(string toolName) =>
        toolName.Equals("code.edit_file", StringComparison.OrdinalIgnoreCase)
        || toolName.Equals("notebook.edit", StringComparison.OrdinalIgnoreCase);

    private static string? Text(JsonObject input, string name)
    {
        foreach (var (key, value) in input)
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase) && value is JsonValue text
                && text.TryGetValue(out string? found))
                return found;
        return null;
    }
}
