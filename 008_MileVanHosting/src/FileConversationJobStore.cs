using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Storage;
using SydeTor.Coding.Agents;

namespace MileVan.Hosting;

/// <summary>Atomic JSON persistence for the application's user-editable background jobs.
/// Replacement deliberately uses File.Move, not Save's hidden .bak, so new content is
/// connected with one atomic file replacement.</summary>
public sealed class FileConversationJobStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private MileVanDataPaths _paths;
    private readonly object _gate = new();
    private readonly FileTaskOwnership _ownership;
    public FileConversationJobStore(MileVanDataPaths paths) { _paths = paths; _ownership = new(_paths); }
    internal FileTaskOwnership Ownership => _ownership;
    /// <summary>
    /// ReadBaseline is the SHA-256 hex of the exact bytes read, so Save can detect a changed file.
    /// A missing file yields null, while a JSON null throws.
    /// </summary>
    public ConversationJob? Load(string conversationId)
    {
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            return (JsonSerializer.Deserialize<ConversationJob>(bytes, Json)
                ?? throw new InvalidDataException("The saved job could not be read."))
                with { ReadBaseline = Convert.ToHexString(SHA256.HashData(bytes)) };
        }
    }
    public void Save(string conversationId, ConversationJob job)
    {
        // Binding is checked before Write. Only an id that was unbound then compares baselines,
        // and a job without a baseline saves only when no file exists.
        var changeFree = _ownership.IsBound(conversationId);
        using var write = _ownership.Write(conversationId);
        lock (_gate)
        {
            var path = PathFor(conversationId);
            // A pre-v8/unadmitted row may still change the binding before this point:
            // compare it after the write edge is admitted but before the first byte.
            if (!changeFree)
            {
                var current = File.Exists(path) ? Load(conversationId) : null;
                if (current?.ReadBaseline != job.ReadBaseline)
                    throw new InvalidOperationException("The saved task changed. Reload it before saving.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique name and CreateNew keep concurrent saves from sharing a temp file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(output, job, Json);
                    // Ensure the replacement is durable before the destination is replaced.
                    output.Flush(flushToDisk: true);
                }
                // Retries the replacement when the destination is transiently locked.
                TransientFileLock.Retry(() => File.Move(temp, path, overwrite: true));
            }
            finally
            {
                // On sharing/disk failure the prior job remains readable.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
    public void Delete(string conversationId)
    {
        using var write = _ownership.Write(conversationId, cleanup: true);
        lock (_gate)
        {
            var path = PathFor(conversationId);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private string PathFor(string conversationId)
    {
        StorageIds.Validate(conversationId, nameof(conversationId));
        return Path.Combine(_paths.SessionsDirectory, "jobs", conversationId + ".json");
    }
}
