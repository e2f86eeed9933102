/*
 * Persists schedules as one JSON document per id in a folder. Every read and write holds a single
 * per-instance semaphore, so each load, change and save finishes before the next begins.
 * Definition updates check and bump Revision and clear run state, while run updates replace only
 * Run. A missing schedule reads as null, gives false from DeleteAsync, and throws
 * KeyNotFoundException from GetAsync and the updates.
 */
using System.Text.Json;

namespace SydeTor.Coding.Scheduling;

/// <summary>Schedules kept as one JSON file each (<c>&lt;id&gt;.json</c>) in a folder; writes replace a file whole.</summary>
public sealed class JsonFileCodingScheduleStore(string directory) : ICodingScheduleStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<CodingSchedule>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // No folder yet means no schedules; WriteAsync creates the folder on the first save.
            if (!Directory.Exists(directory)) return [];
            var schedules = new List<CodingSchedule>();
            // The pattern does not match the ".tmp" names WriteAsync writes to before moving. A
            // file that is not valid JSON makes the whole listing throw.
            foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
                if (await ReadAsync(file, ct).ConfigureAwait(false) is { } schedule)
                    schedules.Add(schedule);
            return schedules;
        }
        finally { _gate.Release(); }
    }

    public async Task<CodingSchedule> GetAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadAsync(PathOf(id), ct).ConfigureAwait(false) ?? throw new KeyNotFoundException($"No schedule {id}."); }
        finally { _gate.Release(); }
    }

    public async Task<CodingSchedule> CreateAsync(CodingSchedule schedule, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The existence check and the write share one hold of the gate, so a duplicate id
            // throws instead of overwriting.
            if (File.Exists(PathOf(schedule.Id))) throw new InvalidOperationException($"A schedule {schedule.Id} already exists.");
            await WriteAsync(schedule, ct).ConfigureAwait(false);
            return schedule;
        }
        finally { _gate.Release(); }
    }

    public Task<CodingSchedule> UpdateDefinitionAsync(string id, long expectedRevision, Func<CodingSchedule, CodingSchedule> change, CancellationToken ct = default) =>
        MutateAsync(id, current =>
        {
            if (current.Revision != expectedRevision)
                throw new InvalidOperationException("The schedule changed meanwhile. Reload it and try again.");
            // A mismatch throws before anything is written. The result keeps the stored Id
            // whatever the delegate returns, gets Revision plus one (an expected 4 saves as 5) and
            // an empty Run, so the caller must work out the next run again afterwards.
            return change(current) with { Id = current.Id, Revision = current.Revision + 1, Run = new() };
        }, ct);

    /// <summary>
    /// Revision stays as it is, so recording a run does not invalidate the revision an operator
    /// edits at.
    /// </summary>
    public Task<CodingSchedule> UpdateRunAsync(string id, Func<CodingSchedule, ScheduleRunState> change, CancellationToken ct = default) =>
        MutateAsync(id, current => current with { Run = change(current) }, ct);

    public async Task<bool> DeleteAsync(string id, long? expectedRevision = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await ReadAsync(PathOf(id), ct).ConfigureAwait(false);
            // An absent schedule returns false before any revision check, and a null
            // expectedRevision deletes whatever revision is stored.
            if (current is null) return false;
            if (expectedRevision is { } revision && current.Revision != revision)
                throw new InvalidOperationException("The schedule changed meanwhile. Reload it and try again.");
            File.Delete(PathOf(id));
            return true;
        }
        finally { _gate.Release(); }
    }

    private async Task<CodingSchedule> MutateAsync(string id, Func<CodingSchedule, CodingSchedule> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read, change and write share one hold of the gate, so two updates through this store
            // never start from the same stored copy. If the change throws, the file stays as it
            // was.
            var current = await ReadAsync(PathOf(id), ct).ConfigureAwait(false) ?? throw new KeyNotFoundException($"No schedule {id}.");
            var next = change(current);
            await WriteAsync(next, ct).ConfigureAwait(false);
            return next;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only a non-empty id of ASCII letters, digits, '-' and '_' is accepted, so the file name
    /// holds no separators or dots and stays inside the folder.
    /// </summary>
    private string PathOf(string id) =>
        id.Length > 0 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? Path.Combine(directory, id + ".json")
            : throw new ArgumentException("A schedule id is letters, digits, dashes and underscores.", nameof(id));

    private static async Task<CodingSchedule?> ReadAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<CodingSchedule>(stream, Json, ct).ConfigureAwait(false);
    }

    private async Task WriteAsync(CodingSchedule schedule, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var path = PathOf(schedule.Id);
        // Writing to a uniquely named temporary file and then moving it over the target replaces
        // the file whole instead of leaving it half written.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(schedule, Json), ct).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }
}
