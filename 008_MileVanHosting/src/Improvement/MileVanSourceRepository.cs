namespace MileVan.Hosting.Improvement;

/// <summary>
/// Locates the Lanverel Code source checkout this process was built from.
/// </summary>
/// <remarks>
/// Used to ground the self improvement project's repository root when it is not configured, so that an installed
/// product does not inspect whatever directory it happens to run from.
/// </remarks>
public static class MileVanSourceRepository
{
    /// <summary>Whether <paramref name="folder"/> looks like a Lanverel Code source checkout.</summary>
    public static bool IsMileVanRepository(string folder)
        => !string.IsNullOrWhiteSpace(folder)
           && File.Exists(Path.Combine(folder, "MileVan.Hosting", "MileVan.Hosting.csproj"))
           && File.Exists(Path.Combine(folder, "SydeTor", "SydeTor.Coding", "SydeTor.Coding.csproj"));

    /// <summary>
    /// A configured root when one is given and exists, otherwise the first checkout walking up from the app
    /// directory, otherwise <see langword="null"/>.
    /// </summary>
    public static string? Resolve(string? configuredRoot, string? baseDirectory = null)
    {
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            // A configured root that is missing gives null instead of falling back to detection,
            // so a mistyped setting is never replaced by a guess.
            return Directory.Exists(configuredRoot) ? Path.GetFullPath(configuredRoot) : null;
        }
        return Detect(baseDirectory ?? AppContext.BaseDirectory);
    }

    /// <summary>Walk up from <paramref name="start"/>, at most twelve levels, until a Lanverel Code checkout is found.</summary>
    public static string? Detect(string start)
    {
        if (string.IsNullOrWhiteSpace(start))
        {
            return null;
        }

        string full;
        try
        {
            full = Path.GetFullPath(start);
        }
        catch (Exception)
        {
            return null;
        }

        string? current = full;
        // The walk stops at the filesystem root, where GetDirectoryName returns null, or after
        // twelve levels, whichever comes first.
        for (var depth = 0; current is not null && depth < 12; current = Path.GetDirectoryName(current), depth++)
        {
            if (IsMileVanRepository(current))
            {
                return current;
            }
        }

        return null;
    }
}
