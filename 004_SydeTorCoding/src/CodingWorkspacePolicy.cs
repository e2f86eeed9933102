using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Ide;

namespace SydeTor.Coding;

/// <summary>A checked workspace folder: its physical path when valid, otherwise why it was refused.</summary>
public sealed record CodingWorkspaceShape(string? NormalizedPath, string? Error)
{
    /// <summary>Whether the folder may be used.</summary>
    public bool IsValid => NormalizedPath is not null;
}

/// <summary>
/// Which folders a task may work in: an existing absolute folder that lies outside the program's own data
/// (the profile) and its installed files.
/// </summary>
public static class CodingWorkspacePolicy
{
    /// <summary>
    /// Checks the folder's form without running git: absolute, existing, and not inside any of
    /// <paramref name="protectedRoots"/> or <paramref name="applicationRoots"/> (compared by physical path).
    /// </summary>
    public static CodingWorkspaceShape ValidateShape(string path, IReadOnlyList<string> protectedRoots, IReadOnlyList<string>? applicationRoots = null)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return new(null, "Choose an absolute folder.");
        if (!Directory.Exists(path)) return new(null, $"The folder {path} does not exist.");
        var physical = PhysicalPathIdentity.Resolve(path);
        foreach (var root in protectedRoots.Concat(applicationRoots ?? []))
        {
            if (EditorPathPolicy.IsUnder(physical, PhysicalPathIdentity.Resolve(root)))
                return new(null, "Choose a folder outside application and profile data.");
        }
        return new(physical, null);
    }

    /// <summary>As <see cref="ValidateShape"/>, and the folder must also be inside a git checkout.</summary>
    public static async Task<CodingWorkspaceShape> ValidateAsync(string path, IReadOnlyList<string> protectedRoots, CancellationToken ct, IReadOnlyList<string>? applicationRoots = null)
    {
        var shape = ValidateShape(path, protectedRoots, applicationRoots);
        if (!shape.IsValid) return shape;
        try { await Agents.AgentWorktrees.GitAsync(shape.NormalizedPath!, ct, "rev-parse", "--show-toplevel").ConfigureAwait(false); }
        catch (InvalidOperationException) { return new(null, $"The folder {path} is not in a Git checkout."); }
        return shape;
    }
}
