/*
 * Moves one coding goal, with its conversation tree, session files and per-goal ledger records,
 * from a source data profile to a destination profile through a JSON journal under the
 * destination's goals/transfers folder. TransferAsync runs the steps in order: snapshot and
 * capture the dependency closure into staging, stage the goal at the destination, publish files,
 * catalog rows and ledgers, relinquish it at the source after a re-check, then commit and store a
 * receipt. The journal's Stage is rewritten after each step, so a rerun with the same transfer id
 * replays the steps from the saved capture, and once a receipt exists it simply returns that
 * receipt. Exclusive lock files guard the operation folder and each profile's session catalog, and
 * files are compared by length and SHA-256.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>Stages, validates, and commits one caller-chosen transferable goal.</summary>
public sealed class FileCodingGoalTransfer(MileVanDataPaths source,
  MileVanDataPaths destination)
{
  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reading; this is used for the journal,
  /// catalog and ledger writes.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
  /// <summary>
  /// Per-file bound of 1 GiB, checked on the reported size, again while hashing, and as bytes are
  /// copied.
  /// </summary>
  private const long MaximumFile = 1_073_741_824L;
  /// <summary>
  /// Bound of 2 GiB on the summed size of all captured session files.
  /// </summary>
  private const long MaximumClosure = 2_147_483_648L;
  /// <summary>
  /// The source store supplies the snapshot, the goal rows for capture and relinquishing; the
  /// destination store stages and commits.
  /// </summary>
  private readonly FileCodingGoalStore _source = new FileCodingGoalStore(source);
  private readonly FileCodingGoalStore _destination = new FileCodingGoalStore(destination);

  /// <summary>
  /// Callers must pass the same goal id, version and profiles on every retry of a transfer id; the
  /// quiesce probe is rechecked before each step that changes a store.
  /// </summary>
  public async Task<CodingGoalTransferReceipt> TransferAsync(Guid goalId,
    long expectedSourceVersion, string transferId,
    CodingGoalTransferAdmission admission,
    Func<CancellationToken, Task<bool>> hostsQuiesced,
    CancellationToken ct = default)
  {
    CodingGoalTransferPolicy.ValidateId(transferId);
    // Physical identities are compared so that two different path strings naming the same folder
    // are still rejected.
    if (PhysicalPathIdentity.Resolve(source.RootDirectory) ==
      PhysicalPathIdentity.Resolve(destination.RootDirectory))
      throw new InvalidOperationException(
        "Source and destination must be separate physical profiles.");
    await RequireStopped(hostsQuiesced, ct).ConfigureAwait(false);
    var folder = Path.Combine(destination.RootDirectory, "goals", "transfers",
      transferId);
    Directory.CreateDirectory(folder);
    // The transfer folder is restricted to owner read, write and execute on Unix-like systems.
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite |
        UnixFileMode.UserExecute);
    // Held for the whole method, so a second run with the same transfer id waits up to 20 seconds
    // on this lock and then fails.
    await using var operation = await Lease(Path.Combine(folder, ".operation.lock"),
      ct).ConfigureAwait(false);
    var journalPath = Path.Combine(folder, "transfer.json");
    Journal journal;
    if (File.Exists(journalPath))
    {
      journal = AtomicJsonFile.Read<Journal>(journalPath, Json) ??
        throw new InvalidDataException("The transfer journal is unreadable.");
      // A saved journal is reused only when every identity field matches this call; profile roots
      // are compared as plain strings.
      if (journal.Snapshot.TransferId != transferId || journal.Snapshot.Goal.Id != goalId ||
        journal.Snapshot.Goal.Version != expectedSourceVersion ||
        journal.Snapshot.SourceProfile != source.RootDirectory ||
        journal.Snapshot.DestinationProfile != destination.RootDirectory)
        throw new InvalidOperationException(
          "This transfer identity belongs to a different source, destination or revision.");
      // A completed transfer touches neither store again: only leftover staging is removed and the
      // stored receipt is returned.
      if (journal.Receipt is { } completed)
      {
        CleanupStaging(folder);
        return completed;
      }
    }
    else
    {
      // The journal is written right after capture and before any destination change, so later
      // failures resume from this exact closure.
      var snapshot = await _source.CreateTransferSnapshotAsync(goalId,
        expectedSourceVersion, transferId, destination.RootDirectory, ct)
        .ConfigureAwait(false);
      journal = await Capture(snapshot, admission, folder, ct).ConfigureAwait(false);
      AtomicJsonFile.Write(journalPath, journal, Json);
    }
    // Runs for both fresh and reloaded journals, so an edited journal file is also checked.
    CodingGoalTransferPolicy.ValidateSnapshot(journal.Snapshot);
    await RequireStopped(hostsQuiesced, ct).ConfigureAwait(false);
    // Called on every run, including reruns from later stages.
    await _destination.StageTransferredAsync(journal.Snapshot, admission, ct)
      .ConfigureAwait(false);
    // The caller's admission is saved into the journal only before the first publish; later reruns
    // keep the stored one.
    if (journal.Stage == "Captured")
    {
      journal = journal with { Admission = admission };
      AtomicJsonFile.Write(journalPath, journal, Json);
    }
    // On a rerun this publishes again; files already present are verified rather than rewritten,
    // and equal records merge as no-ops.
    await PublishClosure(journal, folder, ct).ConfigureAwait(false);
    journal = journal with { Stage = "DestinationStaged" };
    AtomicJsonFile.Write(journalPath, journal, Json);
    await RequireStopped(hostsQuiesced, ct).ConfigureAwait(false);
    // VerifyDependencies is handed to the source store as a callback that re-checks the source
    // closure against the journal.
    await _source.RelinquishTransferredAsync(journal.Snapshot,
      () => VerifyDependencies(journal, ct), ct).ConfigureAwait(false);
    journal = journal with { Stage = "SourceRelinquished" };
    AtomicJsonFile.Write(journalPath, journal, Json);
    await RequireStopped(hostsQuiesced, ct).ConfigureAwait(false);
    var committed = await _destination.CommitTransferredAsync(journal.Snapshot, _source, ct)
      .ConfigureAwait(false);
    // File and conversation counts come from the journal, not from the destination.
    var receipt = new CodingGoalTransferReceipt(transferId, goalId, committed.ConversationId,
      source.RootDirectory, destination.RootDirectory, journal.Snapshot.Digest,
      committed.Version, journal.Files.Count, journal.Conversations.Count,
      DateTimeOffset.UtcNow);
    // The receipt is persisted before cleanup, so if deleting staging fails, a rerun returns this
    // receipt and retries the cleanup.
    AtomicJsonFile.Write(journalPath, journal with { Stage = "Completed",
      Receipt = receipt }, Json);
    CleanupStaging(folder);
    return receipt;
  }

  /// <summary>
  /// Only the staged copies are deleted; the journal and the lock file stay, keeping the transfer
  /// id bound to this goal.
  /// </summary>
  private static void CleanupStaging(string folder)
  {
    var staging = Path.Combine(folder, "files");
    if (Directory.Exists(staging))
      Directory.Delete(staging, true);
  }

  /// <summary>
  /// Runs inside the source store's goals callback and under the source catalog lock, so the goal
  /// row, the conversation catalog and the files are read together.
  /// </summary>
  private async Task<Journal> Capture(CodingGoalTransferSnapshot snapshot,
    CodingGoalTransferAdmission admission, string folder, CancellationToken ct)
  {
    return await _source.WithGoalsAsync(async rows =>
    {
      // A missing goal row and a digest mismatch raise the same error, meaning the goal moved on
      // after the snapshot.
      var original = rows.SingleOrDefault(row => row.Id == snapshot.Goal.Id) ??
        throw new InvalidOperationException(
          "The source goal changed before its dependency closure was captured.");
      if (CodingGoalTransferPolicy.Digest(original) != snapshot.Digest)
        throw new InvalidOperationException(
          "The source goal changed before its dependency closure was captured.");
      var catalogLease = await Lease(source.SessionIndexPath + ".lock", ct)
              .ConfigureAwait(false);
      await using (catalogLease.ConfigureAwait(false))
      {
        var document = ReadObject(source.SessionIndexPath, true)["sessions"]?.AsArray() ??
          throw new InvalidDataException("The source conversation catalog is unreadable.");
        // Starts from the goal's conversation and repeatedly adds rows whose parent is already
        // selected until a pass adds nothing. Example: A is the root, C (parent B) is listed
        // before B (parent A); pass one adds B, pass two adds C, pass three adds nothing and ends
        // the loop.
        var selected = new HashSet<string>(StringComparer.Ordinal)
          { snapshot.Goal.ConversationId };
        bool added;
        do
        {
          added = false;
          foreach (var item in document.OfType<JsonObject>())
          {
            var parent = item["parentSessionId"]?.GetValue<string>();
            if (parent is not null && selected.Contains(parent))
            {
              var id = item["id"]?.GetValue<string>();
              if (id is not null) added |= selected.Add(id);
            }
          }
          // Checked after each whole pass, so the set may briefly pass 512 before the error.
          if (selected.Count > 512)
            throw new InvalidDataException("The selected conversation tree exceeds the transfer bound.");
        } while (added);
        // Each selected id, the root included, must be a valid storage id and appear exactly once
        // in the catalog.
        foreach (var id in selected)
        {
          StorageIds.Validate(id, "conversationId");
          if (document.OfType<JsonObject>().Count(item => item["id"]?.GetValue<string>() == id) != 1)
            throw new InvalidOperationException("A source conversation is missing or ambiguous.");
        }
        // Rows are deep-cloned so the journal holds copies detached from the catalog document, in
        // catalog order.
        var sessionRows = document.OfType<JsonObject>().Where(item => selected.Contains(item["id"]!.GetValue<string>()))
          .Select(item => item.DeepClone()).ToArray();
        var files = new List<CodingGoalTransferFile>();
        long totalBytes = 0;
        foreach (var file in EnumerateOwnedSessionFiles(source.SessionsDirectory, selected))
        {
          ct.ThrowIfCancellationRequested();
          var sourceInfo = new FileInfo(file);
          // The running total grows before it is compared. Example: files of 900, 900 and 400 MB
          // pass the per-file check, but the third brings the total past 2 GiB and fails.
          if (sourceInfo.Length > MaximumFile || (totalBytes += sourceInfo.Length) > MaximumClosure)
            throw new InvalidDataException("The selected dependency closure exceeds the transfer size bound.");
          // The same profile-relative path places the staged copy and, later, the destination
          // file.
          var relative = Path.GetRelativePath(source.RootDirectory, file);
          var staged = SafeChild(Path.Combine(folder, "files"), relative);
          Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
          await CopyFileAsync(file, staged, ct).ConfigureAwait(false);
          var copy = new FileInfo(staged);
          // A size mismatch after copying means the source changed between measuring and copying;
          // the hash is taken from the staged copy.
          if (copy.Length != sourceInfo.Length)
            throw new InvalidOperationException("A transfer dependency changed during capture.");
          files.Add(new CodingGoalTransferFile(relative,
            await HashFileAsync(staged, ct).ConfigureAwait(false), copy.Length));
        }
        // Only ledgers that exist are captured, each cut down to this goal's records; an absent
        // ledger is remembered as absent.
        var ledgers = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var name in new[] { "messages.json", "results.json", "reports.json" })
        {
          var filePath = Path.Combine(source.RootDirectory, "goals", name);
          if (File.Exists(filePath))
            ledgers[name] = SelectGoalLedger(ReadObject(filePath, true), snapshot.Goal.Id);
        }
        // Every current attachment must be among the captured files with the same relative path,
        // length and hash (hex case ignored).
        foreach (var attachment in CodingGoalPayload.Read(snapshot.Goal).Attachments)
        {
          var relative = Path.GetRelativePath(source.RootDirectory, attachment.LocalPath);
          if (!files.Any(file => file.RelativePath == relative &&
            file.Length == attachment.Length &&
            file.Sha256.Equals(attachment.Sha256, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
              "A current attachment is missing or changed in the selected closure.");
        }
        return new Journal(snapshot, admission, "Captured", files,
          [.. selected.Order()], sessionRows, ledgers);
      }
    }, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Runs inside the destination goals callback under the destination catalog lock; files go first,
  /// then catalog rows, recent repositories and ledgers.
  /// </summary>
  private async Task PublishClosure(Journal journal, string folder, CancellationToken ct)
  {
    await _destination.WithGoalsAsync(async _ =>
    {
      var catalogLease = await Lease(destination.SessionIndexPath + ".lock", ct)
        .ConfigureAwait(false);
      await using (catalogLease.ConfigureAwait(false))
      {
        foreach (var file in journal.Files)
        {
          var staged = SafeChild(Path.Combine(folder, "files"), file.RelativePath);
          // The staged copy is re-hashed so a change to staging since capture stops publishing.
          await VerifyFileAsync(staged, file, ct).ConfigureAwait(false);
          var target = SafeChild(destination.RootDirectory, file.RelativePath);
          // An existing target must already match exactly; it is never overwritten.
          if (File.Exists(target))
            await VerifyFileAsync(target, file, ct).ConfigureAwait(false);
          else
          {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temporary name carries the transfer id; after a successful move it no longer
            // exists, so the finally delete only removes a failed copy.
            var temporary = target + ".transfer-" + journal.Snapshot.TransferId + ".tmp";
            try
            {
              await CopyFileAsync(staged, temporary, ct).ConfigureAwait(false);
              await VerifyFileAsync(temporary, file, ct).ConfigureAwait(false);
              // Moving without overwrite fails if another writer created the target after the
              // existence check.
              File.Move(temporary, target, false);
            }
            finally { File.Delete(temporary); }
          }
        }
        // A missing destination catalog starts as an empty object with empty arrays.
        var catalog = ReadObject(destination.SessionIndexPath, false);
        var catalogSessions = catalog["sessions"] as JsonArray ?? [];
        catalog["sessions"] = catalogSessions;
        foreach (var row in journal.SessionRows)
          MergeArrayRecord(catalogSessions, row, "id");
        var repositories = catalog["recentRepositories"] as JsonArray ?? [];
        catalog["recentRepositories"] = repositories;
        // Each distinct repositoryRoot from the moved rows is appended to recentRepositories
        // unless already listed.
        foreach (var repository in journal.SessionRows.OfType<JsonObject>().Select(row =>
          row["repositoryRoot"]?.GetValue<string>()).Where(value => value is not null).Distinct())
        {
          if (!repositories.Any(item => item?.GetValue<string>() == repository))
            repositories.Add(repository);
        }
        AtomicJsonFile.Write(destination.SessionIndexPath, catalog, Json);
        foreach (var (name, input) in journal.Ledgers)
        {
          var path = Path.Combine(destination.RootDirectory, "goals", name);
          var target = ReadObject(path, false);
          // Attachment paths in message records are rebased to the destination profile before
          // merging.
          MergeLedger(target, RebaseMessageAttachments(input, journal.Snapshot), journal.Snapshot.Goal.Id);
          AtomicJsonFile.Write(path, target, Json);
        }
        return true;
      }
    }, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Re-checks, under the source catalog lock, that nothing in the captured closure changed since
  /// capture: the owned file set, each file's length and hash, no new direct child of a selected
  /// conversation, each catalog row and each ledger's presence and contents.
  /// </summary>
  private async Task VerifyDependencies(Journal journal, CancellationToken ct)
  {
    var catalogLease = await Lease(source.SessionIndexPath + ".lock", ct)
        .ConfigureAwait(false);
    await using (catalogLease.ConfigureAwait(false))
    {
      var selected = journal.Conversations.ToHashSet(StringComparer.Ordinal);
      // Both path lists are sorted ordinally so only membership is compared, not enumeration
      // order.
      if (!EnumerateOwnedSessionFiles(source.SessionsDirectory, selected)
        .Select(file => Path.GetRelativePath(source.RootDirectory, file))
        .Order(StringComparer.Ordinal)
        .SequenceEqual(journal.Files.Select(file => file.RelativePath)
          .Order(StringComparer.Ordinal)))
        throw new InvalidOperationException(
          "The source conversation dependency set changed after staging.");
      foreach (var file in journal.Files)
        await VerifyFileAsync(SafeChild(source.RootDirectory, file.RelativePath), file, ct)
          .ConfigureAwait(false);
      var catalog = ReadObject(source.SessionIndexPath, true)["sessions"]!.AsArray();
      if (catalog.OfType<JsonObject>().Any(row =>
        row["parentSessionId"]?.GetValue<string>() is { } parent &&
          selected.Contains(parent) && row["id"]?.GetValue<string>() is { } id &&
          !selected.Contains(id)))
        throw new InvalidOperationException(
          "A source child conversation was added after staging.");
      foreach (var row in journal.SessionRows)
      {
        var id = row["id"]!.GetValue<string>();
        // A row removed since capture yields null, which fails the deep comparison below with the
        // same error.
        var current = catalog.OfType<JsonObject>()
          .SingleOrDefault(item => item["id"]?.GetValue<string>() == id)!;
        if (!JsonNode.DeepEquals(row, current))
          throw new InvalidOperationException("A source conversation changed after staging.");
      }
      foreach (var name in new[] { "messages.json", "results.json", "reports.json" })
      {
        var filePath = Path.Combine(source.RootDirectory, "goals", name);
        var exists = File.Exists(filePath);
        // A ledger created or deleted since capture fails, as does any change to this goal's
        // records.
        if (journal.Ledgers.TryGetValue(name, out var existing) != exists ||
          exists && !JsonNode.DeepEquals(existing, SelectGoalLedger(ReadObject(filePath, true),
            journal.Snapshot.Goal.Id)))
          throw new InvalidOperationException("A source goal ledger changed after staging.");
      }
    }
  }

  /// <summary>
  /// Walks the sessions tree and yields files belonging to the selected ids. A file belongs when
  /// any segment of its full path equals an id, or its name equals an id or starts with the id and
  /// a dot; with id "abc", "abc.jsonl" matches and "abc-2.jsonl" does not. Lock and temporary files
  /// are skipped, and any link aborts the walk.
  /// </summary>
  private static IEnumerable<string> EnumerateOwnedSessionFiles(string directory,
    HashSet<string> ids)
  {
    if (!Directory.Exists(directory)) yield break;
    foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
    {
      if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException(
          "A linked session file/directory cannot be transferred.");
      if (Directory.Exists(entry))
        foreach (var nested in EnumerateOwnedSessionFiles(entry, ids)) yield return nested;
      else
      {
        var parts = entry.Split(Path.DirectorySeparatorChar);
        var name = Path.GetFileName(entry);
        if (!name.EndsWith(".lock", StringComparison.Ordinal) &&
          !name.EndsWith(".tmp", StringComparison.Ordinal))
          if (parts.Any(ids.Contains) || ids.Any(id => name == id ||
            name.StartsWith(id + ".", StringComparison.Ordinal)))
            yield return entry;
      }
    }
  }

  /// <summary>
  /// Keeps only this goal's data: array rows whose goalId matches, retiredHandles entries whose
  /// value matches, acceptanceProofs entries whose key matches, plus schema and sequence; other
  /// properties are dropped. Only schema 1 is accepted.
  /// </summary>
  private static JsonObject SelectGoalLedger(JsonObject source, Guid id)
  {
    if (source["schema"]?.GetValue<int>() != 1)
      throw new InvalidDataException("A source goal ledger has an unsupported schema.");
    var target = new JsonObject();
    foreach (var (name, value) in source)
      if (value is JsonArray array)
        target[name] = new JsonArray([.. array.OfType<JsonObject>()
          .Where(row => IsGoal(row["goalId"], id)).Select(row => row.DeepClone())]);
      else if (name == "retiredHandles" && value is JsonObject handles)
        target[name] = new JsonObject(handles.Where(pair => IsGoal(pair.Value, id))
          .Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone())));
      else if (name == "acceptanceProofs" && value is JsonObject proofs)
        target[name] = new JsonObject(proofs.Where(pair => Guid.TryParse(pair.Key, out var key) && key == id)
          .Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone())));
      else if (name is "schema" or "sequence")
        target[name] = value?.DeepClone();
    return target;
  }

  /// <summary>
  /// Merges a goal-only ledger into the destination: schema becomes 1, sequence takes the larger
  /// value (target 7, input 12 gives 12), arrays merge by a per-name key, and object entries must
  /// be absent or identical.
  /// </summary>
  private static void MergeLedger(JsonObject target, JsonObject input, Guid id)
  {
    if (target["schema"] is not null && target["schema"]!.GetValue<int>() > 1)
      throw new InvalidDataException("A destination ledger has an unsupported schema.");
    target["schema"] = 1;
    target["sequence"] = Math.Max(target["sequence"]?.GetValue<long>() ?? 0,
      input["sequence"]?.GetValue<long>() ?? 0);
    // A fresh instanceId is generated only when the destination lacks one and the input has names.
    if (target["instanceId"] is null && input.ContainsKey("names"))
      target["instanceId"] = Guid.NewGuid().ToString("N");
    foreach (var (name, value) in input)
      if (value is JsonArray array)
      {
        var output = target[name] as JsonArray ?? [];
        target[name] = output;
        foreach (var row in array.OfType<JsonObject>())
          MergeArrayRecord(output, row, name switch
          {
            "names" => "goalId",
            "commands" => "key",
            _ => "id"
          });
      }
      else if (value is JsonObject source)
      {
        var output = target[name] as JsonObject ?? [];
        target[name] = output;
        foreach (var (key, item) in source)
        {
          if (output.TryGetPropertyValue(key, out var existing) && !JsonNode.DeepEquals(existing, item))
            throw new InvalidOperationException(
              "A destination goal ledger record conflicts with the transfer.");
          output[key] = item?.DeepClone();
        }
      }
  }

  /// <summary>
  /// The key's JSON text is the identity. No match adds a clone, one identical match is a no-op,
  /// and a differing match or duplicates throw; this makes replaying a publish harmless.
  /// </summary>
  private static void MergeArrayRecord(JsonArray target, JsonNode? row, string key)
  {
    var identity = row?[key]?.ToJsonString() ??
      throw new InvalidDataException("A selected record has no stable identity.");
    var existing = target.Where(item => item?[key]?.ToJsonString() == identity).Take(2).ToArray();
    if (existing.Length > 1 || (existing.Length == 1 && !JsonNode.DeepEquals(existing[0], row)))
      throw new InvalidOperationException(
        "A destination record changed or has a conflicting identity.");
    if (existing.Length == 0) target.Add(row!.DeepClone());
  }

  /// <summary>
  /// Works on a deep clone so the journal's ledger keeps the source paths.
  /// </summary>
  private static JsonObject RebaseMessageAttachments(JsonObject original,
    CodingGoalTransferSnapshot snapshot)
  {
    var ledger = original.DeepClone().AsObject();
    var messages = ledger["messages"] as JsonArray;
    if (messages is not null) foreach (var attachment in messages.OfType<JsonObject>()
      .SelectMany(message => (message["attachments"] as JsonArray ?? []).OfType<JsonObject>()))
      if (attachment["localPath"]?.GetValue<string>() is { } localPath)
        attachment["localPath"] = CodingGoalTransferPolicy.Rebase(localPath,
          snapshot.SourceProfile, snapshot.DestinationProfile);
    return ledger;
  }

  /// <summary>
  /// Matches only string values that parse as a Guid equal to the id, so different Guid text
  /// formats still match.
  /// </summary>
  private static bool IsGoal(JsonNode? node, Guid id) =>
    node is JsonValue value && value.TryGetValue(out string? text) &&
    Guid.TryParse(text, out var parsed) && parsed == id;

  /// <summary>
  /// A missing optional file reads as an empty object. The share flags let other readers and delete
  /// or rename operations proceed while the file is open.
  /// </summary>
  private static JsonObject ReadObject(string path, bool required)
  {
    if (!File.Exists(path))
      return required
        ? throw new FileNotFoundException("A required transfer dependency is missing.", path)
        : [];
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
      throw new InvalidDataException("A transfer dependency must be a regular local file.");
    using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    return JsonNode.Parse(input)?.AsObject() ??
      throw new InvalidDataException("A transfer dependency is unreadable.");
  }

  /// <summary>
  /// Resolves a profile-relative path and rejects it if it leaves the root ("../x" gives ".."), if
  /// an existing ancestor down to root length is a link, or if the file itself is a link.
  /// </summary>
  private static string SafeChild(string root, string relative)
  {
    var full = Path.GetFullPath(Path.Combine(root, relative));
    var rel = Path.GetRelativePath(root, full);
    if (Path.IsPathRooted(rel) || rel == ".." ||
      rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
      throw new InvalidDataException("A transfer file escapes its owning profile.");
    for (var directory = Path.GetDirectoryName(full);
      directory is not null && Path.GetFullPath(directory).Length >= Path.GetFullPath(root).Length;
      directory = Path.GetDirectoryName(directory))
      if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("A transfer target cannot traverse a link.");
    if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
      throw new InvalidDataException("A transfer target cannot be a link.");
    return full;
  }

  /// <summary>
  /// Hashes are compared exactly; both sides come from HashFileAsync, which emits lowercase hex.
  /// </summary>
  private static async Task VerifyFileAsync(string path,
    CodingGoalTransferFile expected, CancellationToken ct)
  {
    if (new FileInfo(path).Length != expected.Length ||
      await HashFileAsync(path, ct).ConfigureAwait(false) != expected.Sha256)
      throw new InvalidOperationException(
        "A transfer dependency changed; it was not replaced or replayed.");
  }

  private static async Task<string> HashFileAsync(string path, CancellationToken ct)
  {
    await using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
      FileShare.Read, 81920, true);
    if (input.Length > MaximumFile)
      throw new InvalidDataException("A transfer dependency exceeds its size bound.");
    return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
  }

  /// <summary>
  /// Creates or truncates the destination with owner-only read and write on Unix-like systems,
  /// copies while enforcing the size bound, and forces the data to disk before returning.
  /// </summary>
  private static async Task CopyFileAsync(string sourceFile, string destinationFile,
    CancellationToken ct)
  {
    await using var input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read,
      FileShare.Read, 81920, true);
    if (input.Length > MaximumFile)
      throw new InvalidDataException("A transfer dependency exceeds its size bound.");
    await using var output = new FileStream(destinationFile, FileMode.Create,
      FileAccess.Write, FileShare.None, 81920, true);
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(destinationFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    var buffer = new byte[81920];
    long copied = 0;
    int read;
    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
    {
      copied += read;
      if (copied > MaximumFile)
        throw new InvalidDataException("A transfer dependency grew beyond its size bound.");
      await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
    }
    await output.FlushAsync(ct).ConfigureAwait(false);
    // Flushing through the OS cache makes the copy durable before it is moved into place or
    // recorded.
    output.Flush(true);
    // The source length is read again, so a source that grew or shrank during copying is rejected.
    if (output.Length != input.Length || output.Length > MaximumFile)
      throw new InvalidOperationException("A transfer dependency changed during copying.");
  }

  private static async Task RequireStopped(Func<CancellationToken, Task<bool>> probe,
    CancellationToken ct)
  {
    if (!await probe(ct).ConfigureAwait(false))
      throw new InvalidOperationException(
        "Both source and destination hosts must be quiesced before transferring execution.");
  }

  /// <summary>
  /// A lock is an open file with no sharing. Opening is retried every 25 ms for 20 seconds, after
  /// which the IOException reaches the caller; disposing the stream releases the lock and the file
  /// stays.
  /// </summary>
  private static async Task<FileStream> Lease(string path, CancellationToken ct)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    var until = DateTimeOffset.UtcNow.AddSeconds(20);
    while (true)
    {
      ct.ThrowIfCancellationRequested();
      try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
      catch (IOException) when (DateTimeOffset.UtcNow < until)
      { await Task.Delay(25, ct).ConfigureAwait(false); }
    }
  }

  /// <summary>
  /// Persisted transfer state: Stage moves from Captured to DestinationStaged, SourceRelinquished
  /// and Completed, and Receipt is set only at Completed.
  /// </summary>
  private sealed record Journal(CodingGoalTransferSnapshot Snapshot,
    CodingGoalTransferAdmission Admission, string Stage,
    IReadOnlyList<CodingGoalTransferFile> Files, IReadOnlyList<string> Conversations,
    IReadOnlyList<JsonNode> SessionRows,
    IReadOnlyDictionary<string, JsonObject> Ledgers,
    CodingGoalTransferReceipt? Receipt = null);
}
