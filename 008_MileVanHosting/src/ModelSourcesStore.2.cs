/*
 * Stores the model-source configuration as indented JSON in the data root. Read returns revision 0
 * with no sources when the file is absent. SaveAsync first validates the sources and local models
 * and checks that they are unique. It then takes an exclusive lock file and compares the caller's
 * revision with the one on disk. It writes to a temp file and moves it over the target, with the
 * revision raised by one.
 */
using System.Text.Json;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

/// <summary>Complete atomic model-source snapshot with a caller-facing optimistic revision.
/// Existing revision-less files decode as revision 0 and advance only on the first save.</summary>
public sealed record ModelSourcesDocument(
    long Revision,
    IReadOnlyList<ConfiguredModelSource> Sources)
{
    public IReadOnlyList<LocalModelPreference> LocalModels { get; init; } = Array.Empty<LocalModelPreference>();
    public bool PreferLocalModelsOnDecline { get; init; } = true;
}

public sealed class ModelSourcesStore(MileVanDataPaths paths)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };
    private readonly string path = Path.Combine(paths.RootDirectory, "model-sources.json");

    /// <summary>
    /// A file that deserializes to JSON null throws instead of yielding a null document.
    /// </summary>
    public ModelSourcesDocument Read() => File.Exists(path)
        ? JsonSerializer.Deserialize<ModelSourcesDocument>(File.ReadAllText(path), Json)
          ?? throw new InvalidDataException("Model sources are invalid.")
        : new(0, []);

    public async Task SaveAsync(ModelSourcesDocument value, CancellationToken ct = default)
    {
        foreach (var source in value.Sources) source.Validate(true);
        foreach (var model in value.LocalModels)
        {
            OllamaSetupClient.ValidateEndpoint(model.Endpoint);
            OllamaSetupClient.NormalizeModel(model.Model);
            // Each local model needs a digest and a Behavior that is a defined enum value.
            if (string.IsNullOrWhiteSpace(model.Digest) || !Enum.IsDefined(model.Behavior))
                throw new InvalidOperationException("Refresh installed models before saving their classification.");
        }
        // Duplicates are keyed on the normalized endpoint, the model and the digest, so one model
        // with two digests is allowed.
        if (value.LocalModels.DistinctBy(m => (LocalModelBehaviors.EndpointKey(m.Endpoint), m.Model, m.Digest)).Count()
            != value.LocalModels.Count)
            throw new InvalidOperationException("Duplicate local model preferences.");
        // Ids must differ, and names and providers must differ ignoring case, across all sources.
        if (value.Sources.Select(s => s.Id).Distinct().Count() != value.Sources.Count
            || value.Sources.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Sources.Count
            || value.Sources.Select(s => s.Provider).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Sources.Count)
            throw new InvalidOperationException("Use unique source names and one connection per built-in provider. Custom connections may be added independently.");
        Directory.CreateDirectory(paths.RootDirectory);
        // The lease covers the read, the write and the move. It is released when the method ends.
        using var lease = await LeaseAsync(ct);
        var current = Read();
        // If the caller loaded revision 3 and another save has since written 4, this throws
        // instead of overwriting.
        if (current.Revision != value.Revision)
            throw new InvalidOperationException("Model sources changed. Reload before saving; your draft has been preserved.");
        // The temp name is unique per call. The finally block deletes it only when the move did
        // not happen.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value with
            { Revision = current.Revision + 1 }, Json), ct);
            File.Move(tmp, path, overwrite: true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    private async Task<FileStream> LeaseAsync(CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // FileShare.None makes the open fail with an IOException while the lock is held. It
            // retries every 25 ms until the 10-second deadline, after which the IOException
            // propagates.
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(25, ct); }
        }
    }
}
