using SydeTor.Coding;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// Locates the running console's own executable so the relay the host hands native agents
/// can be launched. <c>milevan --mcp-server</c> serves the credential vault as MCP over
/// stdio; this locator finds the entry point a user would actually type so the relay never
/// depends on the console directory being on <c>PATH</c>.
/// </summary>
public static class McpBridgeLocator
{
    /// <summary>The argument that selects the MCP relay.</summary>
    public const string McpServerFlag = "--mcp-server";

    public const string BridgeUnavailableReason =
        "The Lanverel Code vault bridge (milevan --mcp-server) was not found on this machine, " +
        "so native coding agents get no access to your stored credentials: credentials_list and " +
        "run_with_secrets are unavailable to them. Install the Lanverel Code console (or set " +
        "Coding:NativeAgents:McpServer:Command) to hand them the vault.";

    /// <summary>
    /// Resolves the relay launch, preferring the executable that runs right now, then the
    /// known install directories.
    /// </summary>
    public static McpServerLaunch? Resolve(MileVanDataPaths? paths = null)
        => Resolve(paths, AppContext.BaseDirectory, Environment.ProcessPath,
            OperatingSystem.IsWindows());

    /// <summary>
    /// Checks the running process first, then each candidate directory, in each preferring the
    /// native executable over the managed DLL; returns null when none is found.
    /// </summary>
    internal static McpServerLaunch? Resolve(MileVanDataPaths? paths, string baseDirectory,
        string? processPath, bool windows)
    {
        // The executable already answering the request needs no discovery.
        if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath)
            && Path.GetFileName(processPath).Equals(windows ? "milevan.exe" : "milevan",
                StringComparison.OrdinalIgnoreCase))
            return Launch(processPath);

        foreach (var directory in CandidateDirectories(paths, baseDirectory))
        {
            var native = Path.Combine(directory, windows ? "milevan.exe" : "milevan");
            if (File.Exists(native)) return Launch(native);

            var managed = Path.Combine(directory, "milevan.dll");
            // A DLL without a dotnet host to run it is skipped and the next directory is tried.
            if (File.Exists(managed))
            {
                var dotnet = DotnetHost();
                if (dotnet is not null) return Launch(dotnet, managed);
            }
        }
        return null;
    }

    /// <summary>
    /// Yields directories in order of preference; callers stop at the first that holds the bridge.
    /// </summary>
    private static IEnumerable<string> CandidateDirectories(MileVanDataPaths? paths,
        string baseDirectory)
    {
        // The helper bundled with the macOS app comes first, when it passes the
        // ownership check.
        var bundled = MileVan.Hosting.Secrets.MacVaultBridge.BundledHelper(baseDirectory);
        // The bundled helper is used only when it passes the ownership check, otherwise it is
        // skipped entirely.
        if (bundled is not null && MileVan.Hosting.Secrets.MacVaultBridge.ContentsDirectory(bundled)
                is { } contents
            && MileVan.Hosting.Secrets.MacVaultBridge.IsUnlinkedOwnedFile(contents, bundled))
            yield return Path.GetDirectoryName(bundled)!;

        // Beside the running console covers a portable install.
        yield return baseDirectory;

        if (paths is not null)
            yield return Path.Combine(paths.RootDirectory, "bin");

        // The per-user install location.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
            yield return Path.Combine(local, "MileVan", "bin");
    }

    /// <summary>
    /// The relay flag always comes last, after any leading arguments such as the DLL path.
    /// </summary>
    private static McpServerLaunch Launch(string command, params string[] leadingArguments)
        => new()
        {
            Command = command,
            Arguments = [.. leadingArguments, McpServerFlag],
        };

    /// <summary>
    /// Framework-dependent publishes are launched through the <c>dotnet</c> muxer. Prefer
    /// the host that is running now, then <c>DOTNET_ROOT</c>, then <c>PATH</c>.
    /// </summary>
    private static string? DotnetHost()
    {
        var current = Environment.ProcessPath;
        // Any process named dotnet counts, compared without case or extension.
        if (!string.IsNullOrEmpty(current)
            && Path.GetFileNameWithoutExtension(current).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return current;

        var muxer = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, muxer)))
            return Path.Combine(root, muxer);

        foreach (var segment in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes are stripped because PATH entries may be quoted.
            var candidate = Path.Combine(segment.Trim('"'), muxer);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Configuration-key form of the launch, for overlaying onto host configuration. A
    /// missing bridge becomes an explanation the host reports rather than a missing tool.
    /// </summary>
    public static void AddOverrides(IDictionary<string, string> overrides,
        MileVanDataPaths? paths = null)
        => AddOverrides(overrides, paths, Resolve(paths));

    /// <summary>
    /// A null launch writes only the unavailable reason and no McpServer keys.
    /// </summary>
    internal static void AddOverrides(IDictionary<string, string> overrides,
        MileVanDataPaths? paths, McpServerLaunch? launch)
    {
        if (launch is null)
        {
            overrides["Coding:NativeAgents:McpServerUnavailableReason"] = BridgeUnavailableReason;
            return;
        }
        overrides["Coding:NativeAgents:McpServer:Command"] = launch.Command;
        for (var i = 0; i < launch.Arguments.Count; i++)
            overrides[$"Coding:NativeAgents:McpServer:Arguments:{i}"] = launch.Arguments[i];

        if (paths is not null)
            overrides["Coding:NativeAgents:McpServer:Environment:MILEVAN_HOME"] = paths.RootDirectory;
    }
}
