using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Personal memories of every scope in one private JSON file (<see cref="MileVanDataPaths.PersonalMemoryPath"/>),
/// replaced atomically on each write. Callers serialize writes through <see cref="PersonalMemoryWriteGate"/>.
/// </summary>
public sealed class FilePersonalMemoryStore : IPersonalMemoryStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new MemoryScopeJsonConverter(), new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public FilePersonalMemoryStore(MileVanDataPaths paths) => _path = paths.PersonalMemoryPath;

    public async Task<PersonalMemoryDocument> ReadAsync(MemoryScope scope, CancellationToken ct = default)
        => (await ReadFileAsync(ct).ConfigureAwait(false)).Scopes.FirstOrDefault(s => s.Scope == scope)?.Document ?? PersonalMemoryDocument.Empty;

    public async Task WriteAsync(MemoryScope scope, PersonalMemoryDocument document, CancellationToken ct = default)
    {
        var file = await ReadFileAsync(ct).ConfigureAwait(false);
        // Removing before adding keeps at most one entry per scope, so ReadAsync's FirstOrDefault
        // always finds the latest document.
        file.Scopes.RemoveAll(s => s.Scope == scope);
        file.Scopes.Add(new ScopeEntry { Scope = scope, Document = document });
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The temporary file sits beside the target, so the move stays on one volume and replaces
        // the file in one step. A reader then sees the old content or the new, never a partial
        // write.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(file, Json), ct).ConfigureAwait(false);
        // Owner-only permissions go on the temporary file before the move, so the final file never
        // appears with wider access. Windows has no Unix modes.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, _path, overwrite: true);
    }

    public async Task<IReadOnlyList<MemoryScope>> ListScopesAsync(CancellationToken ct = default)
        => (await ReadFileAsync(ct).ConfigureAwait(false)).Scopes.Select(s => s.Scope).ToList();

    /// <summary>A missing file is empty; a damaged one throws rather than being overwritten with nothing.</summary>
    private async Task<MemoryFile> ReadFileAsync(CancellationToken ct)
    {
        if (!File.Exists(_path))
            return new MemoryFile();
        // Sharing ReadWrite and Delete lets a writer's File.Move replace the file while this read
        // still has it open.
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var file = await JsonSerializer.DeserializeAsync<MemoryFile>(stream, Json, ct).ConfigureAwait(false) ?? new MemoryFile();
        // Entries stored with a null scope are dropped, so no caller ever sees a null scope.
        file.Scopes.RemoveAll(s => s.Scope is null);
        return file;
    }

    private sealed class MemoryFile
    {
        public List<ScopeEntry> Scopes { get; set; } = [];
    }

    private sealed class ScopeEntry
    {
        public MemoryScope Scope { get; set; } = null!;

        public PersonalMemoryDocument Document { get; set; } = PersonalMemoryDocument.Empty;
    }
}
