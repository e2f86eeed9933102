namespace SydeTor.Agent.AppControl;

/// <summary>The per-user folder where local apps publish their control endpoints, and the running ones found there.</summary>
public static class AppControlDiscovery
{
    /// <summary>The folder of published app endpoints.</summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "SydeTor", "app-control");

    /// <summary>Every published endpoint whose app still runs.</summary>
    public static IReadOnlyList<AppControlEndpoint> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var folder = new LoopbackDiscoveryDirectory(Directory);
        return [.. System.IO.Directory.EnumerateFiles(Directory, "*.json")
            .Select(path => folder.Find(Path.GetFileNameWithoutExtension(path)))
            .OfType<AppControlEndpoint>()
            .OrderBy(e => e.App, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The running app published under <paramref name="app"/> (any casing), or <c>null</c>.</summary>
    public static AppControlEndpoint? Find(string app) =>
        List().FirstOrDefault(e => string.Equals(e.App, app?.Trim(), StringComparison.OrdinalIgnoreCase));
}
