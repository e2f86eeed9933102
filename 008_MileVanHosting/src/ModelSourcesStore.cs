/*
 * Stores the model-source settings as one JSON document with sidecar files, and checks Ollama
 * downloads, activation, inference dispatch and tool tests against that document. Saves take a
 * cross-process lock file, re-read the stored document and compare it with what the caller loaded
 * before any file is replaced by an atomic rename. A managed artifact row moves from Observed to
 * Installed to Activated through BeginPullAsync, FinishPullAsync and ActivateAsync. Dispatch
 * admission holds a shared per-model lock file that pull and activation must open exclusively. An
 * identity file lets Read refuse a document whose managed rows no longer match.
 */
using SydeTor.Abstractions.Scheduling;
using SydeTor.Abstractions.Storage;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace MileVan.Hosting;

/// <summary>Atomic save for configured and auto-created model sources.</summary>
/// <remarks>A locked, atomically replaced, fail-closed file.</remarks>
public sealed class ModelSourcesStore(MileVanDataPaths paths) : IOllamaArtifactAdmission
{
    private readonly MileVanDataPaths _paths = paths;
    /// <summary>
    /// The document, the identity file and the tool-test ledger all use these options. ManagedHash
    /// re-serializes rows with them, so changing them changes the hash. Read would then refuse
    /// files that already exist.
    /// </summary>
    private readonly static JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// The sidecar files are named by suffixes on this path: .identity, .pending, .lock and
    /// .probes, plus hashed .pull-lock and .dispatch-lock files.
    /// </summary>
    private readonly string path = Path.Combine(paths.RootDirectory, "model-sources.json");
    /// <summary>Holds exact-submitted managed pulls and stale writes.</summary>.
    public async Task<ManagedOllamaPull> BeginPullAsync(ModelSourcesDocument baseline, string endpoint, string model, OllamaSetupClient client, CancellationToken ct = default)
    {
        endpoint = OllamaSetupClient.ValidateEndpoint(endpoint);
        // The model is reduced to its key form here, so the lock-file hashes and row matching use
        // the same spelling as the stored rows.
        model = ManagedOllamaArtifact.ModelKey(OllamaSetupClient.NormalizeModel(model));
        var target = new ManagedOllamaArtifact(endpoint, model, Guid.NewGuid(), null, null, ManagedOllamaState.Observed);
        // The pull lock is claimed first and stays held inside the returned ManagedOllamaPull. A
        // second BeginPullAsync or an ActivateAsync for the same endpoint and model fails at once
        // while the download runs.
        var pullGate = ClaimTarget(target);
        try
        {
            // This early check rejects a stale draft before the network inventory call. It is
            // repeated once the locks are held, because the document can change during that call.
            RequireBaseline(Read(), baseline);
            var before = await ObserveAsync(client, target, ct).ConfigureAwait(false);
            // Both fences, and then the lease, are taken in the same order as in ActivateAsync and
            // the tool test. The endpoint-wide fence blocks the unknown-endpoint path of
            // AdmitAsync. The model fence blocks AdmitTagAsync readers while the row is replaced.
            using var _ = await DispatchFenceAsync(endpoint, null, writer: true, ct).ConfigureAwait(false);
            using var __ = await DispatchFenceAsync(endpoint, model, writer: true, ct).ConfigureAwait(false);
            using var useSet = await LeaseAsync(ct).ConfigureAwait(false);
            var latest = Read();
            RequireBaseline(latest, baseline);
            var managed = Find(latest, target);
            // SingleOrDefault throws if two Ollama sources are saved. With none saved, the route
            // counts as enabled on the default local endpoint.
            var saved = latest.Sources.SingleOrDefault(s => s.Kind == "Ollama");
            var routeUsesModel = (saved?.Enabled ?? true)
                && ManagedOllamaArtifact.EndpointKey(saved?.Endpoint ?? "http://127.0.0.1:11434") == ManagedOllamaArtifact.EndpointKey(endpoint);
            // AdmitTagAsync refuses an Observed row in every case. The digest set here is what
            // dispatch accepts after FinishPullAsync marks the row Installed, and until
            // ActivateAsync replaces it. An existing row keeps its digest. A new row on the live
            // route inherits the pre-pull digest only if that install was tool-capable and on
            // device. Otherwise it gets null.
            target = target with { AdmittedDigest = managed != null ? managed.AdmittedDigest : (routeUsesModel && before is { SupportsTools: true, IsOnDevice: true } ? before.Digest : null) };
            await SaveArtifactAsync(latest, target, ct).ConfigureAwait(false);
            // FinishPullAsync compares against the generation read here. The pull lock now belongs
            // to the returned pull, so the catch disposes it only when a step fails.
            return new ManagedOllamaPull(target, Read().Generation, pullGate);
        }
        catch { pullGate.Dispose(); throw; }
    }
    /// <summary>Activates the observed install without changing the route.</summary>.
    public async Task<ManagedOllamaArtifact> FinishPullAsync(ManagedOllamaPull pull, OllamaSetupClient client, CancellationToken ct = default)
    {
        // Held is checked before the slow inventory call and again under the lease.
        if (!pull.Held) throw new InvalidOperationException("The download is no longer owned by this operation.");
        var installed = await ObserveAsync(client, pull.Artifact, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(installed?.Digest)) throw new InvalidOperationException("The server did not confirm the downloaded artifact.");
        using var lease = await LeaseAsync(ct).ConfigureAwait(false);
        var latest = Read();
        // Record equality with the stored row rejects any other write to it in the meantime, such
        // as another pull or an activation. A changed generation means the document was recreated.
        if (!pull.Held || latest.Generation != pull.Generation || Find(latest, pull.Artifact) != pull.Artifact) throw new InvalidOperationException("The download changed. Refresh before continuing.");
        // AdmittedDigest is kept as it was, so dispatch still accepts only the previously admitted
        // version until activation.
        var completed = pull.Artifact with { State = ManagedOllamaState.Installed, InstalledDigest = installed.Digest };
        await SaveArtifactAsync(latest, completed, ct).ConfigureAwait(false);
        return completed;
    }
    /// <summary>Confirms one installed version and writes only its saved admission baseline.</summary>
    public async Task ActivateAsync(ModelSourcesDocument baseline, ManagedOllamaArtifact expected, OllamaSetupClient client, CancellationToken ct = default)
    {
        // Claiming the target fails while a pull still owns it. The lock is released when
        // activation returns.
        using var owner = ClaimTarget(expected);
        RequireBaseline(Read(), baseline);
        // The row must be Installed and equal to the row in the caller's baseline. This ties
        // activation to the exact row the user saw.
        if (expected.State != ManagedOllamaState.Installed || Find(baseline, expected) != expected) throw new InvalidOperationException("Refresh the completed download before activating it.");
        var installed = await ObserveAsync(client, expected, ct).ConfigureAwait(false);
        if (installed == null || !installed.SupportsTools || !installed.IsOnDevice || !expected.MatchesInstalled(expected.Endpoint, installed)) throw new InvalidOperationException("The installed artifact or its capabilities changed. Refresh before activating it.");
        // This writer fence waits up to 10 seconds for open dispatch leases on this model to
        // close. It also blocks new ones until the admitted digest is written.
        using var fence = await DispatchFenceAsync(expected.Endpoint, expected.Model, writer: true, ct).ConfigureAwait(false);
        using var write = await LeaseAsync(ct).ConfigureAwait(false);
        var latest = Read();
        RequireBaseline(latest, baseline);
        // The admitted digest comes from the live observation, not from the caller's row.
        await SaveArtifactAsync(latest, expected with { AdmittedDigest = installed.Digest, State = ManagedOllamaState.Activated }, ct).ConfigureAwait(false);
    }
    /// <summary>Holds before resolution. Returns only the admitted artifact here; native callers use <see cref="AdmitNativeAsync"/>.</summary>
    public Task<OllamaArtifactDispatchLease> AdmitAsync(string endpoint, string model, string? snapshotDigest, CancellationToken ct) =>
        AdmitTagAsync(endpoint, model, snapshotDigest, null, ct);
    /// <summary>
    /// The binding's digest is used only when the binding names this endpoint and model. Any other
    /// binding adds no digest, but it is still passed on for the cross-endpoint check.
    /// </summary>
    public Task<OllamaArtifactDispatchLease> AdmitNativeAsync(string endpoint, string model, OllamaArtifactBinding? selected, CancellationToken ct) =>
        AdmitTagAsync(endpoint, model, selected?.Matches(endpoint, model) == true ? selected.Digest : null, selected, ct);
    private async Task<OllamaArtifactDispatchLease> AdmitTagAsync(string endpoint, string model, string? snapshotDigest, OllamaArtifactBinding? selected, CancellationToken ct)
    {
        // This shared reader fence lets many dispatches run together. It stays open inside the
        // returned lease, so a pull or activation of this model waits until the caller disposes
        // that lease.
        var gate = await DispatchFenceAsync(endpoint, model, writer: false, ct).ConfigureAwait(false);
        try
        {
            var artifacts = Read().ManagedArtifacts;
            // The request is refused when the caller selected this model on another endpoint that
            // has its own managed row, rather than dispatching it to this endpoint.
            if (selected != null && !selected.Matches(endpoint, model) && artifacts.Any(a => a.Matches(selected.Endpoint, model)))
                throw new InvalidOperationException("The selected managed model belongs to a different Ollama endpoint. Select the intended artifact before inference.");
            var managed = artifacts.SingleOrDefault(a => a.Matches(endpoint, model));
            // A managed model is held while its row is Observed or when the requested digest
            // differs from the admitted one. Unmanaged models pass, and their lease carries a null
            // digest.
            if (managed != null && (managed.State == ManagedOllamaState.Observed || !ManagedOllamaArtifact.SameDigest(managed.AdmittedDigest, snapshotDigest)))
                throw new InvalidOperationException("This model version is held. Finish the download, activate the exact installed version and select it for a fresh request.");
            return new OllamaArtifactDispatchLease(gate, managed?.AdmittedDigest);
        }
        catch { gate.Dispose(); throw; }
    }
    /// <summary>Admits the response-bound target.</summary>
    public async Task<OllamaArtifactDispatchLease> AdmitAsync(string endpoint, Func<Task<(string Model, string? SnapshotDigest)>> requested, CancellationToken ct)
    {
        // Unknown endpoints are re-checked under the endpoint-wide reader fence. That fence
        // conflicts with the endpoint-wide writer fence in BeginPullAsync, so the endpoint cannot
        // gain a managed row while the returned lease is held. For such endpoints the requested
        // callback is never called.
        if (!IsKnownEndpoint(Read(), endpoint))
        {
            var gate = await DispatchFenceAsync(endpoint, null, writer: false, ct).ConfigureAwait(false);
            try
            {
                if (!IsKnownEndpoint(Read(), endpoint)) return new OllamaArtifactDispatchLease(gate, null);
            }
            catch { gate.Dispose(); throw; }
            // The endpoint is known, so this fence is dropped. The per-model fence is taken next
            // by AdmitAsync, after the callback names the model.
            gate.Dispose();
        }
        var (model, snapshot) = await requested().ConfigureAwait(false);
        return await AdmitAsync(endpoint, model, snapshot, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// An endpoint is known if it is the default local one, a saved Ollama source or the endpoint
    /// of any managed row. All of these are compared by EndpointKey.
    /// </summary>
    private static bool IsKnownEndpoint(ModelSourcesDocument document, string endpoint)
    {
        var key = ManagedOllamaArtifact.EndpointKey(endpoint);
        return key == ManagedOllamaArtifact.EndpointKey("http://127.0.0.1:11434")
            || document.Sources.Any(s => s.Kind == "Ollama" && ManagedOllamaArtifact.EndpointKey(s.Endpoint) == key)
            || document.ManagedArtifacts.Any(a => ManagedOllamaArtifact.EndpointKey(a.Endpoint) == key);
    }
    private IDisposable ClaimTarget(ManagedOllamaArtifact target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Hashing the key gives a fixed-length hex lock name for any endpoint or model text.
        // TryAcquire returning null fails at once, without waiting.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Key(target))));
        return ExclusiveFileLease.TryAcquire(path + "." + hash + ".pull-lock") ?? throw new InvalidOperationException("Another operation owns this model download. Wait for it to finish.");
    }
    /// <summary>
    /// File sharing acts as the reader/writer lock. Readers open read-only and share reads. Writers
    /// open read-write and share nothing. A null model selects a separate endpoint-wide file, which
    /// does not block the per-model files.
    /// </summary>
    private async Task<FileStream> DispatchFenceAsync(string endpoint, string? model, bool writer, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The newline keeps an endpoint-only key distinct from every endpoint-and-model key.
        var key = ManagedOllamaArtifact.EndpointKey(endpoint) + (model == null ? "" : "\n" + ManagedOllamaArtifact.ModelKey(model));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path + "." + hash + ".dispatch-lock", FileMode.OpenOrCreate, writer ? FileAccess.ReadWrite : FileAccess.Read, writer ? FileShare.None : FileShare.Read); }
            catch (IOException ex) when (TransientFileLock.IsSharingViolation(ex) && DateTime.UtcNow < until) { await Task.Delay(25, ct).ConfigureAwait(false); }
        }
    }
    /// <summary>
    /// Any row for the same endpoint and model is removed before the new row is appended. This
    /// keeps one row per pair, which the SingleOrDefault lookups rely on.
    /// </summary>
    private Task SaveArtifactAsync(ModelSourcesDocument current, ManagedOllamaArtifact row, CancellationToken ct) =>
        WriteCurrentAsync(current, current with { ManagedArtifacts = current.ManagedArtifacts.Where(a => !a.Matches(row.Endpoint, row.Model)).Append(row).ToArray() }, ct);
    private static ManagedOllamaArtifact? Find(ModelSourcesDocument document, ManagedOllamaArtifact expected) =>
        document.ManagedArtifacts.SingleOrDefault(a => a.Matches(expected.Endpoint, expected.Model));
    private static async Task<OllamaInstalledModel?> ObserveAsync(OllamaSetupClient client, ManagedOllamaArtifact target, CancellationToken ct) =>
        (await client.InventoryAsync(target.Endpoint, ct).ConfigureAwait(false)).Models.SingleOrDefault(m => target.Matches(target.Endpoint, m.Name));
    public string FilePath => path;
    public ModelSourcesDocument Read()
    {
        var identity = ReadIdentity();
        var bytes = ReadBytes(path);
        // When the identity records a managed hash, the main file must have the same generation
        // and hashed rows. If not, the pending copy is used, but only when its bytes hash to
        // PendingDocumentHash. This covers a crash in WriteCurrentAsync after the identity was
        // written but before pending was renamed.
        if (identity?.ManagedHash is { } managedHash && !MatchesManagedState(bytes, identity, managedHash))
        {
            bytes = ReadBytes(path + ".pending");
            if (bytes == null || Convert.ToHexString(SHA256.HashData(bytes)) != identity.PendingDocumentHash || !MatchesManagedState(bytes, identity, managedHash))
                throw new InvalidDataException("Managed model settings have changed or are missing. Restore the matching saved files before inference.");
        }
        if (bytes == null)
        {
            // When managed keys are recorded but no document exists, Read refuses instead of
            // starting empty, which would drop the managed holds.
            if (identity is { ManagedKeys.Length: > 0 }) throw new InvalidDataException("Managed model settings are missing. Restore the model sources file before inference.");
            // With no bytes to hash, ReadStamp takes the identity generation, or null when there
            // is no identity.
            return new(0, []) { ReadStamp = identity == null ? null : identity.Generation.ToString("N") };
        }
        var value = Parse(bytes);
        // Each key in the identity must still have a row, and extra rows are allowed. For example,
        // identity keys {a, b} pass against rows {a, b, c} but fail against rows {a}.
        if (identity is { ManagedKeys: { Length: > 0 } managed } &&
            (identity.Generation != value.Generation || managed.Except(value.ManagedArtifacts.Select(Key)).Any()))
            throw new InvalidDataException("Managed model settings have been replaced. Restore the matching model sources file before inference.");
        // When the fallback was taken, this stamp equals PendingDocumentHash. WriteCurrentAsync
        // uses that to finish the interrupted rename.
        return value with { ReadStamp = Convert.ToHexString(SHA256.HashData(bytes)) };
    }
    private static ModelSourcesDocument Parse(byte[] bytes) =>
        JsonSerializer.Deserialize<ModelSourcesDocument>(bytes, Json) is { Sources: not null, ManagedArtifacts: not null } value
            ? value : throw new InvalidDataException("The saved file is not a model-sources document.");
    /// <summary>
    /// Only a missing file or directory maps to null. Other read errors propagate.
    /// </summary>
    private static byte[]? ReadBytes(string file) { try { return File.ReadAllBytes(file); } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; } }
    /// <summary>
    /// Rows are sorted by key before hashing, so the order of rows in the file does not change the
    /// hash.
    /// </summary>
    private static string ManagedHash(ModelSourcesDocument document) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document.ManagedArtifacts.OrderBy(Key, StringComparer.Ordinal), Json)));
    private static bool MatchesManagedState(byte[]? bytes, DocumentIdentity identity, string hash)
    {
        // This returns false for a missing file or a different generation. Unparsable bytes throw
        // from Parse rather than returning false.
        if (bytes != null && Parse(bytes) is { } value && value.Generation == identity.Generation) return ManagedHash(value) == hash;
        return false;
    }
    /// <summary>
    /// Only the listed exception types become a problem message with an empty document. Any other
    /// exception propagates.
    /// </summary>
    public ModelSourcesDocument ReadOrEmpty(out string? problem) { try { problem = null; return Read(); } catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException) { problem = $"Lanverel Code could not read {path} ({ex.GetType().Name}). Restore the matching model source settings and reload."; return new(0, []); } }
    public async Task SaveAsync(ModelSourcesDocument value, CancellationToken ct = default)
    {
        // All validation runs before the lease, so bad input fails without waiting on another
        // process.
        foreach (var source in value.Sources) source.Validate(true);
        foreach (var model in value.LocalModels)
        {
            OllamaSetupClient.ValidateEndpoint(model.Endpoint); OllamaSetupClient.NormalizeModel(model.Model);
            if (string.IsNullOrWhiteSpace(model.Digest) || !Enum.IsDefined(model.Behavior)) throw new InvalidOperationException("Refresh installed models before saving their classification.");
        }
        // A duplicate means the same endpoint key, model and digest.
        if (value.LocalModels.DistinctBy(m => (LocalModelBehaviors.EndpointKey(m.Endpoint), m.Model, m.Digest)).Count() != value.LocalModels.Count) throw new InvalidOperationException("Duplicate local model preferences.");
        // Ids must match exactly to count as duplicates, while names and providers are compared
        // ignoring case. For example, sources named "Local" and "local" conflict.
        if (value.Sources.Select(s => s.Id).Distinct().Count() != value.Sources.Count
            || value.Sources.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Sources.Count
            || value.Sources.Select(s => s.Provider).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Sources.Count)
            throw new InvalidOperationException("Use unique source names and one connection per built-in provider. Custom connections may be added independently.");
        Directory.CreateDirectory(_paths.RootDirectory);
        using var _ = await LeaseAsync(ct);
        var current = Read();
        RequireBaseline(current, value);
        // Managed rows in the caller's value are discarded and the stored rows carried forward.
        // Only the pull and activation methods change them.
        await WriteCurrentAsync(current, value with { ManagedArtifacts = current.ManagedArtifacts }, ct);
    }
    private static void RequireBaseline(ModelSourcesDocument current, ModelSourcesDocument expected)
    {
        if (current.Identity != expected.Identity)
            throw new InvalidOperationException("Model sources changed. Reload before saving; your draft has been preserved.");
    }
    private async Task WriteCurrentAsync(ModelSourcesDocument current, ModelSourcesDocument next, CancellationToken ct)
    {
        // The revision increase is checked, so a revision at the maximum throws OverflowException.
        // A generation is assigned on the first write and kept after that.
        next = next with { Revision = checked(current.Revision + 1), Generation = current.Generation == Guid.Empty ? Guid.NewGuid() : current.Generation };
        var identity = ReadIdentity();
        var pending = path + ".pending";
        // If the last Read was served from pending and pending still holds those bytes, that file
        // is renamed onto the main file first.
        if (identity?.PendingDocumentHash is { } pendingHash && pendingHash == current.ReadStamp && ReadBytes(pending) is { } pendingBytes && Convert.ToHexString(SHA256.HashData(pendingBytes)) == pendingHash)
            File.Move(pending, path, overwrite: true);
        var keys = next.ManagedArtifacts.Select(Key).Order(StringComparer.Ordinal).ToArray();
        string? hash = keys.Length == 0 ? null : ManagedHash(next);
        // The two-step commit runs only when the managed rows or the generation differ from the
        // identity. Plain settings edits take the single write below.
        if (hash is not null && (identity?.ManagedHash != hash || identity.Generation != next.Generation))
        {
             // Commit the new identity before the source document: a crash may produce a hard refusal, never stale managed settings under a valid identity.
            await AtomicWriteAsync(pending, next, ct);
            var pendingHash2 = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(pending, ct)));
            await AtomicWriteAsync(path + ".identity", new DocumentIdentity(next.Generation, keys, hash, pendingHash2), ct);
            // Before this rename, Read is served from pending. After it, the main file matches the
            // identity.
            File.Move(pending, path, overwrite: true);
        }
        else
        {
            // Here the managed rows are empty or unchanged, so the main file is written directly.
            // A new generation's identity is written with CancellationToken.None, so a cancelled
            // token cannot skip it once the main file is saved.
            await AtomicWriteAsync(path, next, ct);
            if (identity?.Generation != next.Generation) await AtomicWriteAsync(path + ".identity", new DocumentIdentity(next.Generation, keys), CancellationToken.None);
        }
    }
    /// <summary>
    /// A row key is the endpoint key and model key joined by a newline. Identity keys, the managed
    /// hash ordering and the pull-lock names all use it.
    /// </summary>
    private static string Key(ManagedOllamaArtifact row) => ManagedOllamaArtifact.EndpointKey(row.Endpoint) + "\n" + ManagedOllamaArtifact.ModelKey(row.Model);
    private DocumentIdentity? ReadIdentity()
    {
        // A missing file means no identity yet. A file without ManagedKeys throws instead.
        try { return JsonSerializer.Deserialize<DocumentIdentity>(File.ReadAllBytes(path + ".identity"), Json) is { ManagedKeys: not null } v ? v : throw new InvalidDataException("The model sources identity is unreadable."); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Generation and the sorted ManagedKeys are always written. ManagedHash and
    /// PendingDocumentHash are set only by the two-step commit.
    /// </summary>
    private sealed record DocumentIdentity(Guid Generation, string[] ManagedKeys, string? ManagedHash = null, string? PendingDocumentHash = null);
    private static async Task AtomicWriteAsync<T>(string path, T value, CancellationToken ct)
    {
        // The temp file sits beside the target under a random name, and the rename replaces the
        // target in one step. The finally block removes the temp file after a failed write, a
        // failed rename or a cancellation.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value, Json), ct); ct.ThrowIfCancellationRequested();
            File.Move(tmp, path, overwrite: true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// This is the global write lock, held until the returned stream is disposed. Any IOException
    /// is retried every 25 ms for up to 10 seconds, then becomes a TimeoutException.
    /// </summary>
    private async Task<FileStream> LeaseAsync(CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(25, ct); }
            catch (IOException ex) { throw new TimeoutException("Another Lanverel Code process is holding the model sources. Close it or wait, then retry.", ex); }
        }
    }
    // Exact-version evidence survives Open without becoming a second source of truth.
    private const int MaxToolProbeReceipts = 64, MaxToolProbeFileBytes = 256 * 1024;
    private string ToolProbePath => path + ".probes";
    /// <summary>
    /// Epoch identifies one ledger instance. Sequence is the last number reserved, DiscardedThrough
    /// is the highest number evicted, and Receipts are kept newest first.
    /// </summary>
    private sealed record ToolProbeLedger(Guid Epoch, long Sequence, long DiscardedThrough, ToolProbeReceipt[] Receipts);
    /// <summary>
    /// The generation and Ollama source id recorded here are what ReadToolProbeEvidence matches
    /// later.
    /// </summary>
    private sealed record ToolProbeReceipt(long Sequence, Guid SourceGeneration, string? SourceId, OllamaToolProbeEvidence Evidence);
    public async Task<OllamaModelTest> TestArtifactAsync(ModelSourcesDocument baseline, string endpoint, string model, string expectedDigest, OllamaSetupClient client, CancellationToken ct = default) =>
        (await TestArtifactAndSaveAsync(baseline, endpoint, model, expectedDigest, client, ct).ConfigureAwait(false)).Result.AsModelTest();
    public async Task<OllamaToolProbeEvidence> TestArtifactAndSaveAsync(ModelSourcesDocument baseline, string endpoint, string model, string expectedDigest, OllamaSetupClient client, CancellationToken ct = default)
    {
        var key = OllamaToolProbeKey.Create(endpoint, model, expectedDigest);
        // The reader fence is held for the whole probe, so a pull or activation of this model
        // waits instead of changing the install mid-test.
        using var fence = await DispatchFenceAsync(endpoint, model, writer: false, ct).ConfigureAwait(false);
        long sequence;
        Guid epoch;
        using (var lease = await LeaseAsync(ct).ConfigureAwait(false))
        {
            CheckToolProbeSource(Read(), baseline, key);
            // The first save owns generation assignment; later evidence writes cannot create a new settings identity.
            if (baseline.Generation == Guid.Empty)
            {
                // The baseline is saved unchanged to assign a generation, then re-read so that
                // later baseline checks compare against the saved identity.
                await WriteCurrentAsync(baseline, baseline, ct).ConfigureAwait(false);
                baseline = Read();
            }
            var ledger = ReadToolProbeLedger() ?? new(Guid.NewGuid(), 0, 0, []);
            epoch = ledger.Epoch;
            // The sequence is reserved and saved under the lease, so concurrent tests get distinct
            // numbers. The lease is released while the probe runs, which is why the source is
            // checked again afterwards.
            sequence = checked(ledger.Sequence + 1);
            await SaveToolProbeLedgerAsync(ledger with { Sequence = sequence }, ct).ConfigureAwait(false);
        }
        var result = await client.ProbeExactAsync(endpoint, model, expectedDigest, () => CheckToolProbeSource(Read(), baseline, key), ct).ConfigureAwait(false);
        using var write = await LeaseAsync(ct).ConfigureAwait(false);
        var current = Read();
        CheckToolProbeSource(current, baseline, key);
        var saved = ReadToolProbeLedger();
        // The result is rejected if the ledger is gone or recreated, its sequence went back, this
        // sequence was already evicted, or a newer result for the same key was saved.
        if (saved == null || saved.Epoch != epoch || saved.Sequence < sequence || sequence <= saved.DiscardedThrough || saved.Receipts.Any(item => item.Evidence.Key == key && item.Sequence > sequence))
            throw new InvalidOperationException("Tool test evidence changed during the request. Check the current saved result.");
        var evidence = new OllamaToolProbeEvidence(key, result);
        // The receipt replaces any older one for the same key. The list is then sorted newest
        // first.
        var receipts = saved.Receipts.Where(item => item.Evidence.Key != key)
            .Append(new(sequence, current.Generation, ToolProbeSourceId(current, key), evidence))
            .OrderByDescending(item => item.Sequence).ToArray();
        // For example, 65 receipts with sequences 200 down to 136 put 136 at index 64. A test
        // numbered 136 would be evicted and throws. A test numbered 150 is kept, and
        // DiscardedThrough becomes 136.
        if (receipts.Length > MaxToolProbeReceipts && sequence <= receipts[MaxToolProbeReceipts].Sequence)
            throw new InvalidOperationException("Newer tool tests filled the evidence history before this test finished.");
        var discarded = receipts.Length > MaxToolProbeReceipts ? Math.Max(saved.DiscardedThrough, receipts[MaxToolProbeReceipts].Sequence) : saved.DiscardedThrough;
        ct.ThrowIfCancellationRequested();
        await SaveToolProbeLedgerAsync(saved with { DiscardedThrough = discarded, Receipts = [.. receipts.Take(MaxToolProbeReceipts)] }, ct).ConfigureAwait(false);
        return evidence;
    }
    public IReadOnlyList<OllamaToolProbeEvidence> ReadToolProbeEvidence(ModelSourcesDocument source)
    {
        // A document that was never saved has no evidence.
        if (source.Generation == Guid.Empty) return [];
        try
        {
            var current = Read().Identity;
            // Evidence is shown only for the currently stored document.
            if (current != source.Identity) return [];
            return ReadToolProbeLedger() is { } ledger
                ? [.. ledger.Receipts.Where(receipt => receipt.SourceGeneration == source.Generation && receipt.SourceId == ToolProbeSourceId(source, receipt.Evidence.Key) && receipt.Evidence.Key.Revision == 1).Select(receipt => receipt.Evidence)]
                : [];
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { return []; }
    }
    private static void CheckToolProbeSource(ModelSourcesDocument current, ModelSourcesDocument baseline, OllamaToolProbeKey key)
    {
        RequireBaseline(current, baseline);
        // Unmanaged models pass. A managed one must be past Observed, with an installed digest
        // that equals the tested digest.
        if (current.ManagedArtifacts.SingleOrDefault(artifact => artifact.Matches(key.Endpoint, key.Model)) is { } managed
            && (managed.State == ManagedOllamaState.Observed || !ManagedOllamaArtifact.SameDigest(managed.InstalledDigest, key.Digest)))
            throw new InvalidOperationException("Refresh the downloaded model before testing its exact installed version.");
    }
    private static string? ToolProbeSourceId(ModelSourcesDocument source, OllamaToolProbeKey key) =>
        source.Sources.FirstOrDefault(item => item.Kind == "Ollama" && ManagedOllamaArtifact.EndpointKey(item.Endpoint) == key.Endpoint)?.Id;
    private Task SaveToolProbeLedgerAsync(ToolProbeLedger ledger, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(ledger, Json);
        // The 256 KiB cap is checked on the serialized bytes before anything is written.
        if (bytes.Length > MaxToolProbeFileBytes) throw new InvalidOperationException("The tool test evidence is too large to save.");
        return AtomicWriteAsync(ToolProbePath, ledger, ct);
    }
    private ToolProbeLedger? ReadToolProbeLedger()
    {
        try
        {
            // Sharing Delete lets another process rename a new ledger over this file while it is
            // being read.
            using var stream = new FileStream(ToolProbePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length > MaxToolProbeFileBytes) throw new InvalidDataException("The saved tool test evidence is too large.");
            // A ledger is rejected if its epoch is empty, if DiscardedThrough lies outside 0 to
            // Sequence, or if it holds more than 64 receipts. Each receipt needs a key, a result
            // with a defined verdict, a non-empty generation and a sequence in the kept range.
            // Keys must be unique.
            if (JsonSerializer.Deserialize<ToolProbeLedger>(stream, Json) is not { Receipts: not null } ledger
                || ledger.Epoch == Guid.Empty || ledger.Sequence < ledger.DiscardedThrough || ledger.DiscardedThrough < 0
                || ledger.Receipts.Length > MaxToolProbeReceipts || ledger.Receipts.Any(item => item is not { Evidence.Key: not null, Evidence.Result: not null }
                    || item.Sequence <= ledger.DiscardedThrough || item.Sequence > ledger.Sequence || item.SourceGeneration == Guid.Empty || !Enum.IsDefined(item.Evidence.Result.Verdict))
                || ledger.Receipts.Select(item => item.Evidence.Key).Distinct().Count() != ledger.Receipts.Length)
                throw new InvalidDataException("The saved tool test evidence could not be read.");
            return ledger;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }
}
