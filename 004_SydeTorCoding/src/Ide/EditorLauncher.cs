using System.Diagnostics;

namespace SydeTor.Coding.Ide;

/// <summary>Whether an editor was asked to open, and what to tell the user when it was not.</summary>
public sealed record EditorOpenResult(bool Opened, string Message);

/// <summary>
/// Opens files and folders in the user's editor. With no editor command, VS Code is asked through its
/// <c>vscode://file/</c> link (a file falls back to the system's default app). A command containing
/// <c>{file}</c>, <c>{line}</c> or <c>{column}</c> gets those filled in; any other command gets
/// <c>--goto file:line:col</c>.
/// </summary>
public sealed class EditorLauncher(Func<Uri, Task<bool>> openUri, Func<string, Task<bool>> openDefault)
{
    /// <summary>Opens <paramref name="target"/>, which must lie inside <paramref name="repositoryRoot"/>.</summary>
    public async Task<EditorOpenResult> OpenAsync(EditorTarget target, string repositoryRoot, string? editorCommand, CancellationToken ct = default)
    {
        var path = Path.GetFullPath(Path.Combine(repositoryRoot, target.Path));
        if (!EditorPathPolicy.IsUnder(path, repositoryRoot))
            return new(false, "That file is outside the session's folder.");
        if (!File.Exists(path) && !Directory.Exists(path))
            return new(false, "That file no longer exists.");
        ct.ThrowIfCancellationRequested();
        int line = target.Line ?? 1, column = target.Column ?? 1;
        if (string.IsNullOrWhiteSpace(editorCommand))
        {
            if (await openUri(VsCodeUri($"{path}:{line}:{column}")).ConfigureAwait(false)) return new(true, "");
            return await openDefault(path).ConfigureAwait(false) ? new(true, "") : new(false, "Could not open the file in VS Code.");
        }
        var arguments = editorCommand.Contains('{')
            ? Split(editorCommand).Select(part => part.Replace("{file}", path).Replace("{line}", line.ToString()).Replace("{column}", column.ToString())).ToList()
            : [.. Split(editorCommand), "--goto", $"{path}:{line}:{column}"];
        return Run(arguments);
    }

    /// <summary>Opens the folder <paramref name="root"/> as the editor's workspace.</summary>
    public async Task<EditorOpenResult> OpenWorkspaceAsync(string root, string? editorCommand)
    {
        if (!Directory.Exists(root)) return new(false, "The folder is unavailable.");
        if (string.IsNullOrWhiteSpace(editorCommand))
            return await openUri(VsCodeUri(Path.GetFullPath(root))).ConfigureAwait(false)
                ? new(true, "") : new(false, "Could not open the folder in VS Code.");
        var arguments = editorCommand.Contains("{file}")
            ? Split(editorCommand).Select(part => part.Replace("{file}", root)).Where(part => !part.Contains("{line}") && !part.Contains("{column}")).ToList()
            : [.. Split(editorCommand), root];
        return Run(arguments);
    }

    private static Uri VsCodeUri(string location) => new("vscode://file" + (location.StartsWith('/') ? "" : "/") + location);

    private static List<string> Split(string command) => [.. command.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    private static EditorOpenResult Run(List<string> arguments)
    {
        var start = new ProcessStartInfo(arguments[0]) { UseShellExecute = false };
        foreach (var argument in arguments.Skip(1)) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start);
            return process is null ? new(false, $"Could not start {arguments[0]}.") : new(true, "");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new(false, $"Could not start {arguments[0]}: {exception.Message}");
        }
    }
}
