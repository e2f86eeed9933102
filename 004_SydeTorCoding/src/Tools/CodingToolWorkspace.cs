using Microsoft.Extensions.Options;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Tools;

/// <summary>
/// Where a coding tool works: the running turn's workspace root, else the configured repository.
/// Every path a tool takes is resolved under that root and refused when it leads outside it or, for a
/// tool given the <paramref name="sandbox"/>, into one of its protected paths.
/// </summary>
internal sealed class CodingToolWorkspace(IOptions<CodingOptions> options, ICurrentTurnContextAccessor? turns, SandboxOptions? sandbox = null)
{
    /// <summary>Folders no search walks into.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase) { ".git", "bin", "obj", "node_modules" };

    public string Root => Path.GetFullPath(turns?.Current?.WorkspaceRoot is { Length: > 0 } root
        ? root
        : options.Value.RepositoryRoot ?? throw new InvalidOperationException("No repository is open."));

    /// <summary>The full path of <paramref name="path"/> (relative to the root, or absolute inside it).</summary>
    public string Resolve(string? path)
    {
        var root = Root;
        var full = Path.GetFullPath(Path.Combine(root, string.IsNullOrWhiteSpace(path) ? "." : path));
        var relative = Path.GetRelativePath(root, full);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new ArgumentException($"{path} is outside the workspace.");
        if (sandbox?.Protects(full) == true)
            throw new ArgumentException($"{path} is protected application data.");
        return full;
    }

    /// <summary>The root-relative form of a full path, with forward slashes.</summary>
    public string Relative(string full) => Path.GetRelativePath(Root, full).Replace('\\', '/');

    /// <summary>Every file under <paramref name="directory"/>, skipping .git, bin, obj and node_modules.</summary>
    public static IEnumerable<string> Files(string directory)
    {
        var pending = new Stack<string>([directory]);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(current))
                yield return file;
            foreach (var child in Directory.EnumerateDirectories(current))
            {
                if (!Skipped.Contains(Path.GetFileName(child)))
                    pending.Push(child);
            }
        }
    }
}
