/*
 * Keeps a library of app and project folders in apps.json under the data root, and per-agent
 * procedure histories as one JSON file per key. CodingAppLibraryStore reads entries with Read and
 * Get, and makes every change inside a SettingsJsonFile.Mutate callback, whose return value
 * becomes the method's result. Before writing, SetFolder and Create check that the stored apps
 * folder still equals the folder the caller last saw. FileAppProcedureStore keeps a global
 * procedure directory or a per-session one made by ForTask. It also hands out exclusive run leases
 * as locked marker files.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Coding.Projects;
using MileVan.Hosting.Settings;

namespace MileVan.Hosting.Projects;

public sealed class CodingAppLibraryStore
{
    private readonly MileVanDataPaths paths;
    /// <summary>
    /// Normalized once here; it stands in whenever apps.json has no appsFolder, and CreateProject
    /// compares against it.
    /// </summary>
    private readonly string _defaultAppsFolder;
    public CodingAppLibraryStore(MileVanDataPaths paths)
        : this(paths, ProjectFolders.DefaultParentDirectory) { }

    internal CodingAppLibraryStore(MileVanDataPaths paths, string defaultAppsFolder)
    {
        this.paths = paths;
        _defaultAppsFolder = CodingAppPaths.Normalize(defaultAppsFolder);
    }

    private string FilePath => Path.Combine(paths.RootDirectory, "apps.json");

    /// <summary>
    /// The stored appsFolder wins when present; otherwise the normalized default is used.
    /// </summary>
    private string Folder(JsonObject json) => json["appsFolder"]?.GetValue<string>() ?? _defaultAppsFolder;

    public CodingAppLibrary Read()
    {
        var json = SettingsJsonFile.Read(FilePath);
        return new CodingAppLibrary(Folder(json), ReadEntries(json["apps"]));
    }

    /// <summary>
    /// A missing apps node yields an empty array, but a null row inside it aborts the whole read
    /// rather than being skipped.
    /// </summary>
    private static CodingAppProject[] ReadEntries(JsonNode? rows)
        => rows is null
            ? []
            : rows.AsArray().Select(row =>
            {
                if (row is null) throw new InvalidDataException("The app library contains an invalid entry.");
                var entry = JsonSerializer.Deserialize<CodingAppProject>(row, SettingsJsonFile.Json)!;
                // Existing projects added before the Kind property existed are kept as projects.
                return row["kind"] is null && entry.Description == "Existing project"
                    ? entry with { Kind = CodingProjectKind.Project }
                    : entry;
            }).ToArray();

    public void SetFolder(string folder, string? expectedFolder)
    {
        var full = CodingAppPaths.Normalize(folder);
        // A null expectedFolder means the caller believes no folder was ever chosen.
        expectedFolder = expectedFolder is null ? null : CodingAppPaths.Normalize(expectedFolder);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Choose an existing folder for your apps.");
        SettingsJsonFile.Mutate(FilePath, json =>
        {
            // When neither side has a folder the check is skipped, so a first-time choice
            // succeeds. If only one side has a folder, the compare fails: null against a stored
            // folder, or the default against an unset one.
            if (expectedFolder is not null || json["appsFolder"] is not null)
                if (!string.Equals(Folder(json), expectedFolder, CodingAppPaths.Comparison))
                    throw new InvalidOperationException("Your apps folder changed in another window. Reload before changing it.");
            json["appsFolder"] = full;
            return true;
        });
    }

    public CodingAppProject Create(string name, string description, string expectedFolder)
    {
        name = CodingAppPaths.FolderName(name);
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Describe the app you want to build.");
        expectedFolder = CodingAppPaths.Normalize(expectedFolder);
        return SettingsJsonFile.Mutate(FilePath, json =>
        {
            var folder = Folder(json);
            // An unset folder resolves to the default, so a caller expecting the default passes
            // here even before apps.json exists.
            if (!string.Equals(folder, expectedFolder, CodingAppPaths.Comparison))
                throw new InvalidOperationException("Your apps folder changed. Reload before creating an app.");
            // Only the default folder is created on demand; an explicitly chosen folder that has
            // vanished falls through to the error below.
            if (json["appsFolder"] is null) Directory.CreateDirectory(folder);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Your apps folder is missing. Restore it or choose another folder.");
            var path = CodingAppPaths.Within(folder, name);
            if (Directory.Exists(path) || File.Exists(path))
                throw new InvalidOperationException("That folder already exists. Choose another app name or use Add project.");
            // Fetched before the directory is created, so a malformed apps node throws without
            // leaving a new folder on disk.
            var apps = Apps(json);
            Directory.CreateDirectory(path);
            // The id is a GUID in "N" format (32 hex digits), the same shape AcquireRunLease
            // requires.
            var result = new CodingAppProject(Guid.NewGuid().ToString("N"), name, description.Trim(), path, DateTime.UtcNow, CodingProjectKind.ManagedApp);
            apps.Add(JsonSerializer.SerializeToNode(result, SettingsJsonFile.Json));
            return result;
        });
    }

    /// <summary>
    /// The parent is created only when it is the default apps folder; any other parent must already
    /// exist.
    /// </summary>
    public string CreateProject(string parent, string name)
        => ProjectFolders.Create(parent, name, CodingAppPaths.Same(parent, _defaultAppsFolder));

    public CodingAppProject Add(string folder)
    {
        var root = CodingAppPaths.Normalize(folder);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("This project folder is missing. Choose its current location.");
        return SettingsJsonFile.Mutate(FilePath, json =>
        {
            var apps = Apps(json);
            // Deduplicates by root path, so adding the same folder twice returns the first entry
            // unchanged instead of a second row.
            var existing = ReadEntries(apps).FirstOrDefault(a => CodingAppPaths.Same(a.Root, root));
            if (existing is not null) return existing;
            // For a path with no last segment, such as a drive root, GetFileName returns an empty
            // string, so the full root becomes the name.
            var originalFolder = Path.GetFileName(root);
            var project = new CodingAppProject(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(originalFolder) ? root : originalFolder,
                "Project folder", root, DateTime.UtcNow, CodingProjectKind.Project);
            apps.Add(JsonSerializer.SerializeToNode(project, SettingsJsonFile.Json));
            return project;
        });
    }

    /// <summary>
    /// Re-reads the file on each call; SingleOrDefault also throws if two entries share the id.
    /// </summary>
    public CodingAppProject Get(string id)
        => Read().Apps.SingleOrDefault(a => a.Id == id) ?? throw new InvalidOperationException("This entry is no longer in your library. Refresh My Apps and Projects.");

    public void Remove(string id)
        => SettingsJsonFile.Mutate(FilePath, json =>
        {
            var apps = Apps(json);
            // An unknown id leaves the array unchanged and the callback still returns true.
            var row = apps.FirstOrDefault(n => n?["id"]?.GetValue<string>() == id);
            if (row is not null) apps.Remove(row);
            return true;
        });

    /// <summary>
    /// A missing apps node is replaced by a new empty array attached to the document. A node of any
    /// other type throws instead of being overwritten.
    /// </summary>
    private static JsonArray Apps(JsonObject json)
        => json["apps"] as JsonArray ?? (json["apps"] is null
            ? (JsonArray)(json["apps"] = new JsonArray())!
            : throw new InvalidDataException("The app library could not be read."));
}

public sealed class FileAppProcedureStore : SydeTor.Agent.Procedures.IAgentProcedureStore
{
    private MileVanDataPaths _paths;
    public FileAppProcedureStore(MileVanDataPaths paths) => _paths = paths;

    /// <summary>
    /// Set only through ForTask; when null, the shared app-procedures directory is used.
    /// </summary>
    private string? TaskDirectory { get; init; }

    private string DirectoryPath
        => TaskDirectory ?? Path.Combine(_paths.RootDirectory, "app-procedures");

    internal static FileAppProcedureStore ForTask(MileVanDataPaths paths, string id)
    {
        // Validated before the id becomes part of a directory name under the sessions directory.
        StorageIds.Validate(id, "conversationId");
        return new FileAppProcedureStore(paths) { TaskDirectory = Path.Combine(paths.SessionsDirectory, id + ".setup-procedures") };
    }

    internal static void DeleteTask(MileVanDataPaths paths, string id)
    {
        var info = new DirectoryInfo(ForTask(paths, id).DirectoryPath);
        if (!info.Exists) return;
        // Files are enumerated only when the folder is not a reparse point, so a linked folder's
        // target contents are left alone. The non-recursive Delete then throws if anything
        // remains.
        if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            foreach (var file in info.EnumerateFiles()) file.Delete();
        info.Delete();
    }

    /// <summary>
    /// The key is serialized to JSON and hashed with SHA-256, giving a 64-character hex file name.
    /// Equal keys always map to the same file.
    /// </summary>
    private string FilePath(SydeTor.Agent.Procedures.AgentProcedureKey key)
        => Path.Combine(DirectoryPath,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(key)))) + ".json");

    public Task<SydeTor.Agent.Procedures.AgentProcedureHistory?> GetAsync(
        SydeTor.Agent.Procedures.AgentProcedureKey key, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var json = SettingsJsonFile.Read(FilePath(key));
        return Task.FromResult(json["history"] is { } h
            ? JsonSerializer.Deserialize<SydeTor.Agent.Procedures.AgentProcedureHistory>(h, SettingsJsonFile.Json)
            : null);
    }

    public Task<bool> CompareExchangeAsync(SydeTor.Agent.Procedures.AgentProcedureKey key, long expectedVersion,
        SydeTor.Agent.Procedures.AgentProcedureHistory replacement, CancellationToken ct = default)
        => CompareExchangeAsync(key, expectedVersion, replacement, () => true, ct);

    internal Task<bool> CompareExchangeAsync(SydeTor.Agent.Procedures.AgentProcedureKey key, long expectedVersion,
        SydeTor.Agent.Procedures.AgentProcedureHistory replacement, Func<bool> current, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The replacement must carry the same key and exactly the next version. For example,
        // expectedVersion 3 requires replacement.Version 4.
        if (replacement.Key != key || replacement.Version != expectedVersion + 1)
            throw new ArgumentException("Invalid procedure revision.");
        return Task.FromResult(SettingsJsonFile.Mutate(FilePath(key), json =>
        {
            var stored = json["history"] is { } h
                ? JsonSerializer.Deserialize<SydeTor.Agent.Procedures.AgentProcedureHistory>(h, SettingsJsonFile.Json)
                : null;
            // A file without history counts as version 0, so the first write passes
            // expectedVersion 0 with version 1. The current callback runs only after the version
            // matches, and a false result stops the write.
            if ((stored?.Version ?? 0) != expectedVersion || !current()) return false;
            json["history"] = JsonSerializer.SerializeToNode(replacement, SettingsJsonFile.Json);
            return true;
        }));
    }

    public Task<IReadOnlyList<SydeTor.Agent.Procedures.AgentProcedureHistory>> ListAsync(
        string profileId, string agentId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Every .json file in the directory is read and then filtered by profile and agent. Files
        // without history drop out, and the .running lease files are not matched by the pattern.
        return Task.FromResult<IReadOnlyList<SydeTor.Agent.Procedures.AgentProcedureHistory>>(
            Directory.Exists(DirectoryPath)
                ? Directory.EnumerateFiles(DirectoryPath, "*.json")
                    .Select(p => SettingsJsonFile.Read(p)["history"] is { } h
                        ? JsonSerializer.Deserialize<SydeTor.Agent.Procedures.AgentProcedureHistory>(h, SettingsJsonFile.Json)
                        : null).Where(h => h?.Key.ProfileId == profileId && h.Key.AgentId == agentId).Cast<SydeTor.Agent.Procedures.AgentProcedureHistory>().ToArray()
                : []);
    }

    public IDisposable AcquireRunLease(string appId)
    {
        // Restricting appId to a 32-hex GUID keeps it usable as a plain file name in the
        // directory.
        if (!Guid.TryParseExact(appId, "N", out _)) throw new ArgumentException("Invalid app identity.");
        Directory.CreateDirectory(DirectoryPath);
        try
        {
            // FileShare.None makes the open stream the lease: a second open fails until it is
            // disposed. The marker file itself stays on disk afterwards.
            return new FileStream(Path.Combine(DirectoryPath, appId + ".running"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("This app is already starting or running in another Lanverel Code window.");
        }
    }
}
