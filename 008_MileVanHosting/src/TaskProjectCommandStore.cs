/*
 * Persists user-authored command definitions for one task in a JSON file under the sessions
 * directory. Each entry is keyed by a SHA-256 hash of the store root, the task's binding fields,
 * and the candidate's directory and id. ReadAsync discovers the candidates in the working
 * directory and pairs each one with its saved entry. Save checks the caller's expected revision
 * against the current one, bumps the revision and rewrites the whole dictionary. Because the key
 * includes the creation time, directory identity and worktree, an entry written under any other
 * binding never matches and reads as unsaved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting;

/// <summary>
/// One task's saved user-authored commands. The baseline includes task identity and
/// launch directory, so a result copied from another store or replaced under the task's
/// creation time cannot be saved here.
/// </summary>
internal sealed class TaskProjectCommandStore(
    MileVanDataPaths paths, TaskCommandBinding binding)
{
    private string FileName => FileFor(paths, binding.TaskId);

    internal static string FileFor(MileVanDataPaths paths, string id)
    {
        // The id is validated before it becomes part of a file name.
        StorageIds.Validate(id, "conversationId");
        return Path.Combine(paths.SessionsDirectory, id + ".project-commands.json");
    }

    /// <summary>
    /// Properties serialize in declaration order, so identical inputs always give the same hex key,
    /// and changing any one field gives a different key.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256
        .HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    private string Key(ProjectCommandCandidate candidate) => Hash(new
    {
        Store = paths.RootDirectory,
        binding.TaskId,
        binding.CreatedUtc,
        binding.DirectoryIdentity,
        binding.WorkingDirectory,
        binding.Worktree,
        candidate.RelativeDirectory,
        candidate.Id,
    });

    /// <summary>
    /// A missing file counts as no saved commands. A file that reads as null throws instead, so
    /// Save cannot replace it with a near-empty dictionary.
    /// </summary>
    private Dictionary<string, SavedTaskProjectCommand> Entries()
    {
        try
        {
            return AtomicJsonFile.Read<Dictionary<string, SavedTaskProjectCommand>>(
                       FileName)
                   ?? throw new InvalidDataException(
                       "Cannot read saved command definitions.");
        }
        catch (FileNotFoundException)
        {
            return [];
        }
    }

    /// <summary>
    /// Every command discovered now in <paramref name="relativeDirectory"/> of the checkout, each as its saved
    /// revision (revision 0 when never saved).
    /// </summary>
    public async Task<IReadOnlyList<TaskProjectCommandRevision>> ReadAsync(
        string relativeDirectory, CancellationToken ct)
    {
        var found = await new ProjectCommandDiscovery().DiscoverAsync(
            binding.WorkingDirectory, relativeDirectory, ct).ConfigureAwait(false);
        var entries = Entries();
        return found.Candidates.Select(c => Read(c, entries.GetValueOrDefault(Key(c)))).ToArray();
    }

    public TaskProjectCommandRevision Load(ProjectCommandCandidate candidate)
        => Read(candidate, Entries().GetValueOrDefault(Key(candidate)));

    private TaskProjectCommandRevision Read(
        ProjectCommandCandidate candidate, SavedTaskProjectCommand? entry)
        => TaskProjectCommandRevision.Observe(
            candidate, Key(candidate), entry, binding.WorkingDirectory);

    public TaskProjectCommandRevision RequireCurrent(
        TaskProjectCommandRevision expected, ProjectCommandCandidate candidate)
    {
        var current = Load(candidate);
        // The baseline is checked before runnability, so a stale revision is reported ahead of any
        // other problem.
        current.RequireBaseline(expected);
        current.RequireRunnable();
        return current;
    }

    public TaskProjectCommandRevision Save(
        TaskProjectCommandRevision expected,
        ProjectCommandCandidate candidate,
        TaskProjectCommandDefinition definition)
    {
        // Fresh collections are built from the caller's lists before the definition is checked and
        // stored.
        definition = definition with
        {
            Arguments = [.. definition.Arguments],
            EnvironmentReferences = [.. definition.EnvironmentReferences],
        };
        definition.Check(candidate.DisplayName);
        var entries = Entries();
        var key = Key(candidate);
        var current = Read(candidate, entries.GetValueOrDefault(key));
        current.RequireBaseline(expected);
        // The 256-entry cap applies only to new keys. An existing key can still be updated when
        // the file is full.
        if (entries.Count >= 256 && !entries.ContainsKey(key))
        {
            throw new InvalidOperationException(
                "This task already has 256 command definitions.");
        }
        var (_, directory) = definition.ObserveDirectory(binding.WorkingDirectory);
        var entry = new SavedTaskProjectCommand(
            checked(current.Revision + 1), candidate.MetadataFingerprint,
            directory, definition);
        entries[key] = entry;
        AtomicJsonFile.Write(
            FileName, entries, maxBackups: 8);
        return Read(candidate, entry);
    }
}
