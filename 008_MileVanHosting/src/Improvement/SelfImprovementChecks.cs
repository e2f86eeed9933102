using SydeTor.Coding.Routing;

namespace MileVan.Hosting.Improvement;

/// <summary>Finds the build and test commands of a source checkout when none are configured.</summary>
public static class SelfImprovementChecks
{
    /// <summary>
    /// A build and a test of the solution at <paramref name="repositoryRoot"/> (the first by name), else of its only
    /// project; empty when there is neither.
    /// </summary>
    public static List<CodingAcceptanceCommand> Discover(string repositoryRoot)
    {
        if (!Directory.Exists(repositoryRoot)) return [];
        var target = First(repositoryRoot, "*.slnx") ?? First(repositoryRoot, "*.sln")
            ?? (Directory.GetFiles(repositoryRoot, "*.csproj") is [var project] ? Path.GetFileName(project) : null);
        if (target is null) return [];
        return
        [
            new CodingAcceptanceCommand { Name = "Build", FileName = "dotnet", Arguments = ["build", target] },
            new CodingAcceptanceCommand { Name = "Test", FileName = "dotnet", Arguments = ["test", target, "--no-build"] },
        ];
    }

    private static string? First(string root, string pattern) =>
        Directory.GetFiles(root, pattern).Select(Path.GetFileName).Order(StringComparer.Ordinal).FirstOrDefault();
}
