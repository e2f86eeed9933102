/*
 * Keeps two JSON-backed stores under the data root. CodingAppLibraryStore holds the chosen apps
 * folder and the app list in apps.json, and makes each change inside SettingsJsonFile.Mutate.
 * SetFolder and Create compare the stored folder with the folder the caller last saw, so a window
 * with stale state fails instead of overwriting. FileAppProcedureStore keeps one file per
 * procedure key, named by a hash of the serialized key, and replaces a history only when its
 * stored version matches. It also hands out run leases as exclusively opened files, so the same
 * app cannot be started twice at once.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Procedures;
using MileVan.Hosting.Settings;

namespace MileVan.Hosting.Projects;

public sealed class CodingAppLibraryStore
{
    private readonly MileVanDataPaths _paths;

    public CodingAppLibraryStore(MileVanDataPaths paths) => _paths = paths;

    private string FilePath => Path.Combine(_paths.RootDirectory, "apps.json");

    /// <summary>
    /// A missing appsFolder gives a null folder and a missing apps array an empty list.
    /// </summary>
    public SydeTor.Coding.Projects.CodingAppLibrary Read()
    {
        var json = SettingsJsonFile.Read(FilePath);
        var folder = json["appsFolder"]?.GetValue<string?>();
        var apps = json["apps"] is { } a
            ? a.Deserialize<SydeTor.Coding.Projects.CodingAppProject[]>(SettingsJsonFile.Json)
            : null;
        return new(folder, apps ?? Array.Empty<SydeTor.Coding.Projects.CodingAppProject>());
    }

    /// <summary>
    /// The directory must exist before the file is touched. A null expectedFolder matches only when
    /// no folder has been stored yet, and a mismatch throws inside Mutate before anything is
    /// assigned.
    /// </summary>
    public void SetFolder(string folder, string? expectedFolder)
    {
        var full = SydeTor.Coding.Projects.CodingAppPaths.Normalize(folder);
        expectedFolder = expectedFolder is null ? null : SydeTor.Coding.Projects.CodingAppPaths.Normalize(expectedFolder);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Choose an existing folder for your apps.");
        SettingsJsonFile.Mutate(FilePath, json =>
        {
            if (!string.Equals(json["appsFolder"]?.GetValue<string?>(), expectedFolder, SydeTor.Coding.Projects.CodingAppPaths.Comparison))
                throw new InvalidOperationException("Your apps folder changed in another window. Reload before changing it.");
            json["appsFolder"] = full;
            return true;
        });
    }

    /// <summary>
    /// The stored folder is checked against the caller's before it is checked for existence, so a
    /// stale window gets the reload message first. The target must be neither a directory nor a
    /// file. The directory is created before the entry is appended, so a failed creation leaves no
    /// entry. Ids are 32-character hex GUIDs in "N" form.
    /// </summary>
    public SydeTor.Coding.Projects.CodingAppProject Create(string name, string description, string expectedFolder)
    {
        name = SydeTor.Coding.Projects.CodingAppPaths.FolderName(name);
        if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Describe the app you want to build.");
        expectedFolder = SydeTor.Coding.Projects.CodingAppPaths.Normalize(expectedFolder);
        return SettingsJsonFile.Mutate(FilePath, json =>
        {
            var parent = json["appsFolder"]?.GetValue<string?>();
            if (!string.Equals(parent, expectedFolder, SydeTor.Coding.Projects.CodingAppPaths.Comparison))
                throw new InvalidOperationException("Your apps folder changed. Reload before creating an app.");
            if (parent is null || !Directory.Exists(parent)) throw new DirectoryNotFoundException("Choose your apps folder first.");
            var root = SydeTor.Coding.Projects.CodingAppPaths.Within(parent, name);
            if (Directory.Exists(root) || File.Exists(root))
                throw new InvalidOperationException("That folder already exists. Choose another app name or use Add an app.");
            var apps = Apps(json);
            Directory.CreateDirectory(root);
            var project = new SydeTor.Coding.Projects.CodingAppProject(Guid.NewGuid().ToString("N"), name, description.Trim(), root,
                DateTime.UtcNow);
            apps.Add(JsonSerializer.SerializeToNode(project, SettingsJsonFile.Json));
            return project;
        });
    }

    /// <summary>
    /// Adding is keyed on the root path: if CodingAppPaths.Same matches an existing entry, that
    /// entry is returned and no second one is appended.
    /// </summary>
    public SydeTor.Coding.Projects.CodingAppProject Add(string folder)
    {
        var root = SydeTor.Coding.Projects.CodingAppPaths.Normalize(folder);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("This app folder is missing. Choose its current location.");
        return SettingsJsonFile.Mutate(FilePath, json =>
        {
            var apps = Apps(json);
            var existing = JsonSerializer.Deserialize<SydeTor.Coding.Projects.CodingAppProject[]>(apps, SettingsJsonFile.Json)!
                .FirstOrDefault(a => SydeTor.Coding.Projects.CodingAppPaths.Same(a.Root, root));
            if (existing is not null) return existing;
            // When the path has no final segment, the whole root becomes the display name.
            var name = Path.GetFileName(root);
            var project = new SydeTor.Coding.Projects.CodingAppProject(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(name) ? root : name,
                "Existing project", root, DateTime.UtcNow);
            apps.Add(JsonSerializer.SerializeToNode(project, SettingsJsonFile.Json));
            return project;
        });
    }

    /// <summary>
    /// Rereads the file on every call; SingleOrDefault also throws if two entries share the id.
    /// </summary>
    public SydeTor.Coding.Projects.CodingAppProject Get(string id) => Read().Apps.SingleOrDefault(a => a.Id == id)
        ?? throw new InvalidOperationException("This app is no longer in your library. Refresh My apps.");

    /// <summary>
    /// Only the first entry with the id is removed, and an unknown id simply removes nothing.
    /// </summary>
    public void Remove(string id) => SettingsJsonFile.Mutate(FilePath, json =>
    {
        var apps = Apps(json);
        if (apps.FirstOrDefault(n => n?["id"]?.GetValue<string?>() == id) is { } node) apps.Remove(node);
        return true;
    });

    /// <summary>
    /// Returns the live node inside json, so callers' additions change the document that Mutate
    /// holds. A non-array "apps" value throws instead of being replaced, keeping unreadable data on
    /// disk.
    /// </summary>
    private static JsonArray Apps(JsonObject json)
    {
        if (json["apps"] is JsonArray existing) return existing;
        if (json["apps"] is not null) throw new InvalidDataException("The app library could not be read.");
        json["apps"] = new JsonArray();
        return (JsonArray)json["apps"]!;
    }
}

public sealed class FileAppProcedureStore : IAgentProcedureStore
{
    private readonly MileVanDataPaths _paths;
    public FileAppProcedureStore(MileVanDataPaths paths) => _paths = paths;

    private string DirectoryPath => Path.Combine(_paths.RootDirectory, "app-procedures");
    /// <summary>
    /// The key is serialized with default options and hashed to 64 uppercase hex characters, so
    /// keys that serialize identically share one file.
    /// </summary>
    private string FilePath(AgentProcedureKey key)
    {
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(key)))) + ".json";
        return Path.Combine(DirectoryPath, id);
    }

    /// <summary>
    /// A file without a "history" node yields null.
    /// </summary>
    public Task<AgentProcedureHistory?> GetAsync(AgentProcedureKey key, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var json = SettingsJsonFile.Read(FilePath(key));
        var node = json["history"];
        return Task.FromResult(node?.Deserialize<AgentProcedureHistory>(SettingsJsonFile.Json));
    }

    /// <summary>
    /// The replacement must carry the same key and a version one above expectedVersion, for example
    /// expected 3 with version 4. A missing history counts as version 0, so the first write passes
    /// 0 with version 1. When the stored version differs, false is returned and the history is left
    /// unchanged.
    /// </summary>
    public Task<bool> CompareExchangeAsync(AgentProcedureKey key, long expectedVersion, AgentProcedureHistory replacement,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (replacement.Key != key || replacement.Version != expectedVersion + 1)
            throw new ArgumentException("Invalid procedure revision.");
        return Task.FromResult(SettingsJsonFile.Mutate(FilePath(key), json =>
        {
            var current = json["history"]?.Deserialize<AgentProcedureHistory>(SettingsJsonFile.Json)?.Version ?? 0;
            if (current != expectedVersion) return false;
            json["history"] = JsonSerializer.SerializeToNode(replacement, SettingsJsonFile.Json);
            return true;
        }));
    }

    /// <summary>
    /// Reads and deserializes every .json file in the directory and keeps the histories whose
    /// profile and agent ids match; lease files end in .running and are skipped by the pattern.
    /// </summary>
    public Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(string profileId, string agentId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Directory.Exists(DirectoryPath))
            return Task.FromResult<IReadOnlyList<AgentProcedureHistory>>(Array.Empty<AgentProcedureHistory>());
        var result = Directory.EnumerateFiles(DirectoryPath, "*.json")
            .Select(p => SettingsJsonFile.Read(p)["history"]?.Deserialize<AgentProcedureHistory>(SettingsJsonFile.Json))
            .Where(h => h?.Key.ProfileId == profileId && h.Key.AgentId == agentId)
            .Cast<AgentProcedureHistory>().ToArray();
        return Task.FromResult<IReadOnlyList<AgentProcedureHistory>>(result);
    }

    /// <summary>
    /// The app id must be a GUID in "N" form, which also keeps the file name inside the directory.
    /// The FileShare.None stream is the lease: while it is open, another open fails with
    /// IOException and is reported as already running. Disposing it releases the lease, and the
    /// file is left in place.
    /// </summary>
    public IDisposable AcquireRunLease(string appId)
    {
        if (!Guid.TryParseExact(appId, "N", out _)) throw new ArgumentException("Invalid app identity.");
        Directory.CreateDirectory(DirectoryPath);
        try
        {
            return new FileStream(Path.Combine(DirectoryPath, appId + ".running"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("This app is already starting or running in another Lanverel Code window.");
        }
    }
}
