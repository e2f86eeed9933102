/*
 * Keeps the backlog as a JSON array of items in a single file. Reads and changes run under a
 * semaphore shared per full path, so within one process they never overlap on the same file. Every
 * change goes through MutateAsync: it loads the list, lets a callback edit it, and rewrites the
 * file only when the serialized list differs. Upsert and Update both keep the stored Id and raise
 * Revision by one when they write.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// The self-improvement backlog kept as one JSON file (<c>backlog.json</c>) in the given folder.
/// Every instance on the same file shares one gate, and each write replaces the file whole.
/// </summary>
public sealed class JsonFileSelfImprovementBacklog : ISelfImprovementBacklog
{
    /// <summary>
    /// Keyed by the full path built in the constructor; entries are added and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _file;
    private readonly SemaphoreSlim _gate;

    /// <summary>Keeps the backlog in <c>backlog.json</c> under <paramref name="directory"/>.</summary>
    public JsonFileSelfImprovementBacklog(string directory)
    {
        // Normalizing the path makes "data/../data" and "data" share one key and so one gate.
        _file = Path.GetFullPath(Path.Combine(directory, "backlog.json"));
        _gate = Gates.GetOrAdd(_file, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>Whether <paramref name="id"/> can name a backlog item: 1 to 128 ASCII letters, digits, '-' or '_'.</summary>
    public static bool IsValidId(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <inheritdoc />
    public async Task<IReadOnlyList<SelfImprovementItem>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return Read(); }
        finally { _gate.Release(); }
    }

    /// <inheritdoc />
    public async Task<SelfImprovementItem> GetAsync(string id, CancellationToken ct = default)
        => (await ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(i => i.Id == id)
           ?? throw new KeyNotFoundException("The self-improvement item is no longer in the backlog.");

    /// <inheritdoc />
    public Task<(SelfImprovementItem, bool)> UpsertByFingerprintAsync(
        string fingerprint,
        Func<SelfImprovementItem> create,
        Func<SelfImprovementItem, SelfImprovementItem> update,
        CancellationToken ct = default)
        => MutateAsync(items =>
        {
            var index = items.FindIndex(i => i.Fingerprint == fingerprint);
            if (index >= 0)
            {
                var current = items[index];
                // Whatever update returns, the stored Id, the fingerprint and the old revision
                // plus one are forced back on, so revision 4 becomes 5 and the callback cannot
                // rename the item.
                items[index] = update(current) with { Id = current.Id, Fingerprint = fingerprint, Revision = current.Revision + 1 };
                return (items[index], false);
            }
            var created = create() with { Fingerprint = fingerprint };
            // Only a newly created item is checked; throwing here happens before any write, so the
            // file stays as it was.
            if (!IsValidId(created.Id) || items.Any(i => i.Id == created.Id))
                throw new ArgumentException("A new self-improvement item needs an unused, valid id.");
            items.Add(created);
            return (created, true);
        }, ct);

    /// <inheritdoc />
    /// <remarks>A change that returns null writes nothing and gives back the current item.</remarks>
    public Task<SelfImprovementItem> UpdateAsync(
        string id,
        Func<SelfImprovementItem, SelfImprovementItem?> change,
        long? expectedRevision = null,
        CancellationToken ct = default)
        => MutateAsync(items =>
        {
            var index = items.FindIndex(i => i.Id == id);
            if (index < 0) throw new KeyNotFoundException("The self-improvement item is no longer in the backlog.");
            var current = items[index];
            // A null expectedRevision skips the check; expecting 3 while 4 is stored throws before
            // change runs.
            if (expectedRevision is { } expected && expected != current.Revision)
                throw new SelfImprovementConflictException(id, expected, current.Revision);
            // Returning current leaves the list untouched, so MutateAsync finds the JSON unchanged
            // and writes nothing.
            if (change(current) is not { } next) return current;
            items[index] = next with { Id = current.Id, Revision = current.Revision + 1 };
            return items[index];
        }, ct);

    /// <inheritdoc />
    public Task<bool> DeleteAsync(string id, CancellationToken ct = default)
        => MutateAsync(items => items.RemoveAll(i => i.Id == id) > 0, ct);

    private async Task<T> MutateAsync<T>(Func<List<SelfImprovementItem>, T> mutate, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var items = Read().ToList();
            // Comparing the serialized list before and after the callback tells whether anything
            // changed; a delete that matched nothing writes no file.
            var before = JsonSerializer.Serialize(items, Json);
            var result = mutate(items);
            var after = JsonSerializer.Serialize(items, Json);
            if (after != before)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // The uniquely named temp file is moved over the target, so the file is replaced
                // by a rename rather than rewritten in place.
                var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Once the change is decided, cancellation is ignored so the write is not
                // abandoned partway.
                await File.WriteAllTextAsync(temp, after, CancellationToken.None).ConfigureAwait(false);
                File.Move(temp, _file, overwrite: true);
            }
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A missing file, or one holding JSON null, reads as an empty backlog.
    /// </summary>
    private IReadOnlyList<SelfImprovementItem> Read()
        => File.Exists(_file)
            ? JsonSerializer.Deserialize<List<SelfImprovementItem>>(File.ReadAllText(_file), Json) ?? []
            : [];
}
