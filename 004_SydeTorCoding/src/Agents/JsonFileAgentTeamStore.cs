/*
 * Stores agent records either as one JSON file per id in a folder or in a concurrent in-memory
 * dictionary, behind the same load, save and delete calls. The file store writes each record
 * through a temporary file before moving it into place. Loading skips files that fail to parse or
 * carry an invalid id.
 */
using System.Text.Json;

namespace SydeTor.Coding.Agents;

/// <summary>Keeps each agent record in its own JSON file, <c>&lt;id&gt;.json</c>, in one folder.</summary>
public sealed class JsonFileAgentTeamStore(string directory) : IAgentTeamStore
{
    /// <summary>
    /// Web defaults read and write camelCase names, and both directions share these options, so
    /// saved files load back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<IReadOnlyList<AgentRecord>> LoadAsync(CancellationToken ct)
    {
        // A missing folder means no records yet; SaveAsync creates it on first save.
        if (!Directory.Exists(directory))
            return [];
        var records = new List<AgentRecord>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            // Opening happens outside the try, so an IO failure still propagates; only
            // JsonException is swallowed.
            await using var stream = File.OpenRead(file);
            try
            {
                // A null document or an invalid id is skipped silently.
                if (await JsonSerializer.DeserializeAsync<AgentRecord>(stream, Json, ct).ConfigureAwait(false) is { } record
                    && AgentIds.IsValid(record.Id))
                    records.Add(record);
            }
            catch (JsonException)
            {
                // A file that is not a record (a half-written one from a crash) is left alone.
            }
        }
        return records;
    }

    public async Task SaveAsync(AgentRecord record, CancellationToken ct)
    {
        var path = PathFor(record.Id);
        Directory.CreateDirectory(directory);
        // Writing the .tmp first and then moving it over the target keeps a crash from leaving a
        // truncated <id>.json.
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, record, Json, ct).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public Task DeleteAsync(string agentId, CancellationToken ct)
    {
        // File.Delete does not throw for a missing file, so deleting an unknown id does nothing.
        File.Delete(PathFor(agentId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Save and delete both pass through this check, so an invalid id throws before any file is
    /// touched.
    /// </summary>
    private string PathFor(string id) => AgentIds.IsValid(id)
        ? Path.Combine(directory, id + ".json")
        : throw new ArgumentException("Invalid agent id.", nameof(id));
}

/// <summary>Keeps agent records in memory only, for a host that keeps no agents across runs.</summary>
public sealed class InMemoryAgentTeamStore : IAgentTeamStore
{
    /// <summary>
    /// Ordinal keys: ids differing only in case are separate records.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AgentRecord> _records =
        new(StringComparer.Ordinal);

    /// <summary>
    /// ToList copies the current values, so later saves don't alter the returned list.
    /// </summary>
    public Task<IReadOnlyList<AgentRecord>> LoadAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AgentRecord>>(_records.Values.ToList());

    public Task SaveAsync(AgentRecord record, CancellationToken ct)
    {
        _records[record.Id] = record;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string agentId, CancellationToken ct)
    {
        _records.TryRemove(agentId, out _);
        return Task.CompletedTask;
    }
}
