namespace SydeTor.Missions;

/// <summary>The folders under which a goal's scratch checkouts are made, and so may be claimed through <see cref="IOwnedScratchClaims"/>.</summary>
public interface IOwnedScratchRoots
{
    /// <summary>The absolute scratch roots.</summary>
    IReadOnlyList<string> Roots { get; }

    /// <summary>True when <paramref name="physicalPath"/> lies inside one of the <see cref="Roots"/> (a root itself is not scratch).</summary>
    bool Contains(string physicalPath) => Roots.Any(root =>
        Path.GetFullPath(physicalPath).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, OwnedScratch.PathComparison));
}
