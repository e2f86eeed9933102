namespace MileVan.Hosting;

/// <summary>
/// Where MileVan keeps its data: one profile folder (<c>MILEVAN_HOME</c>, else <c>~/.milevan</c>)
/// holding sessions, transcripts, settings, secrets, logs and the other stores.
/// </summary>
public sealed class MileVanDataPaths
{
    /// <summary>Opens the profile at <paramref name="rootDirectory"/>, or the default one, creating its folder and its
    /// sessions folder (which task owners claim under and never recreate).</summary>
    public MileVanDataPaths(string? rootDirectory = null)
        : this(rootDirectory ?? DefaultRoot(), create: true)
    {
    }

    private MileVanDataPaths(string rootDirectory, bool create)
    {
        RootDirectory = Path.GetFullPath(rootDirectory);
        if (create) Directory.CreateDirectory(SessionsDirectory);
    }

    /// <summary>Opens a profile folder that must already exist; nothing is created for it.</summary>
    public static MileVanDataPaths OpenExisting(string rootDirectory) =>
        Directory.Exists(rootDirectory)
            ? new MileVanDataPaths(rootDirectory, create: false)
            : throw new DirectoryNotFoundException($"The MileVan profile '{rootDirectory}' does not exist.");

    /// <summary>The profile folder.</summary>
    public string RootDirectory { get; }

    /// <summary>Conversation headers, turn journals, jobs, plans, controls and attachments.</summary>
    public string SessionsDirectory => Path.Combine(RootDirectory, "sessions");

    /// <summary>The per-session model transcripts (one JSON line a message).</summary>
    public string TranscriptsDirectory => Path.Combine(RootDirectory, "transcripts");

    /// <summary>Journals of tool calls that were requested and may not have finished.</summary>
    public string PendingToolCallsDirectory => Path.Combine(RootDirectory, "pending-tool-calls");

    /// <summary>The catalog of workspace sessions and recent repositories.</summary>
    public string SessionIndexPath => Path.Combine(RootDirectory, "sessions.json");

    /// <summary>Git worktrees made for tasks and forks.</summary>
    public string WorktreesDirectory => Path.Combine(RootDirectory, "worktrees");

    /// <summary>The agent team's records.</summary>
    public string AgentsDirectory => Path.Combine(RootDirectory, "agents");

    /// <summary>Scheduled runs.</summary>
    public string SchedulesDirectory => Path.Combine(RootDirectory, "schedules");

    /// <summary>The self-improvement backlog and its runs.</summary>
    public string SelfImprovementDirectory => Path.Combine(RootDirectory, "self-improvement");

    /// <summary>The self-improvement backlog file.</summary>
    public string SelfImprovementBacklogFile => Path.Combine(SelfImprovementDirectory, "backlog.json");

    /// <summary>Harness experiment reports.</summary>
    public string HarnessExperimentsDirectory => Path.Combine(RootDirectory, "harness-experiments");

    /// <summary>Log files.</summary>
    public string LogsDirectory => Path.Combine(RootDirectory, "logs");

    /// <summary>The host's log file.</summary>
    public string LogPath => Path.Combine(LogsDirectory, "milevan.log");

    /// <summary>The folder a chat without a project works in.</summary>
    public string ChatWorkspaceDirectory => Path.Combine(RootDirectory, "chat");

    /// <summary>The user's configuration overrides (layered over appsettings.json).</summary>
    public string UserConfigPath => Path.Combine(RootDirectory, "settings.json");

    /// <summary>LLM provider settings.</summary>
    public string SettingsPath => Path.Combine(RootDirectory, "llm-providers.json");

    /// <summary>App preferences.</summary>
    public string PreferencesPath => Path.Combine(RootDirectory, "preferences.json");

    /// <summary>External MCP servers.</summary>
    public string McpServersPath => Path.Combine(RootDirectory, "mcp-servers.json");

    /// <summary>The secret vault database.</summary>
    public string SecretsDbPath => Path.Combine(RootDirectory, "secrets.db");

    /// <summary>LLM usage records.</summary>
    public string UsagePath => Path.Combine(RootDirectory, "usage.json");

    /// <summary>LLM routing decisions.</summary>
    public string RoutingAuditPath => Path.Combine(RootDirectory, "routing-audit.json");

    /// <summary>Memory stores.</summary>
    public string MemoryDirectory => Path.Combine(RootDirectory, "memory");

    /// <summary>Remembered model responses.</summary>
    public string ModelResponseMemoryPath => Path.Combine(MemoryDirectory, "model-responses.db");

    /// <summary>Repository memory proposals.</summary>
    public string RepoMemoryProposalsDirectory => Path.Combine(MemoryDirectory, "repo-proposals");

    /// <summary>Personal memory.</summary>
    public string PersonalMemoryPath => Path.Combine(MemoryDirectory, "personal.json");

    /// <summary>Status of the last goal repair activation.</summary>
    public string RepairActivationStatusFilePath => Path.Combine(RootDirectory, "goals", "repair-activation.json");

    /// <summary>The repairs installed into this app and the goals they were made for.</summary>
    public string InstalledRepairBindingsFilePath => Path.Combine(SelfImprovementDirectory, "installed-repairs.json");

    /// <summary>The installed app's own data root, when the host runs from an install; null uses <see cref="RootDirectory"/>.</summary>
    public string? InstallRoot { get; init; }

    /// <summary>Whether <paramref name="root"/> is the chat folder rather than a project.</summary>
    public bool IsChatWorkspace(string? root) =>
        root is not null && string.Equals(
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
            ChatWorkspaceDirectory,
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    internal static string DefaultRoot() =>
        Environment.GetEnvironmentVariable("MILEVAN_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".milevan");
}
