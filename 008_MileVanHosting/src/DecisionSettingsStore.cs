/*
 * Stores the decision-selection settings as indented JSON in one file under the data root, using a
 * revision counter for optimistic concurrency. Reading returns default settings when the file is
 * absent. Saving first takes an exclusive lock file, then rereads the stored settings, rejects a
 * stale revision, validates enabled candidates, and writes the settings with the revision
 * incremented.
 */
using System.Text.Json;

namespace MileVan.Hosting;

public sealed class DecisionSettingsStore
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string path;
    public DecisionSettingsStore(MileVanDataPaths paths) => path = Path.Combine(paths.RootDirectory, "decision-selection.json");
    /// <summary>
    /// A missing file yields default settings, but a file whose JSON is the literal null throws
    /// instead.
    /// </summary>
    public async Task<DecisionSelectionSettings> ReadAsync(CancellationToken ct = default) => File.Exists(path) ? JsonSerializer.Deserialize<DecisionSelectionSettings>(await File.ReadAllTextAsync(path, ct), Json) ?? throw new InvalidDataException("Decision settings are invalid.") : new();
    public async Task SaveAsync(DecisionSelectionSettings settings, CancellationToken ct = default)
    {
        using var lease = await LeaseAsync(ct);
        var current = await ReadAsync(ct);
        // The caller must send back the revision it last read; a mismatch means another save has
        // landed since then.
        if (current.Revision != settings.Revision) throw new InvalidOperationException("Decision settings changed. Reload before saving.");
        // Checks run only when Enabled is true: 27 candidates, or two candidates sharing an Id
        // under ordinal comparison, are rejected.
        if (settings.Enabled && (settings.Candidates.Count < 2 || settings.Candidates.Count > 26 || settings.Candidates.Any(c => string.IsNullOrWhiteSpace(c.Route) || string.IsNullOrWhiteSpace(c.Model) || string.IsNullOrWhiteSpace(c.Description)) || settings.Candidates.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != settings.Candidates.Count)) throw new InvalidOperationException("Provide 2 to 26 distinct model choices, each with a route, model and description.");
        // The new content goes to a uniquely named temp file and is then moved over the target, so
        // a reader never sees a half-written file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(settings with { Revision = current.Revision + 1 }, Json), ct);
        File.Move(tmp, path, true);
    }
    private async Task<FileStream> LeaseAsync(CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        // Opening the lock file with FileShare.None is the lock, released when the returned stream
        // is disposed; retries every 25 ms, and after 10 seconds the IOException propagates.
        while (true) { ct.ThrowIfCancellationRequested(); try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(25, ct); } }
    }
}
