/*
 * Checks an Ollama-style on-disk model manifest against an expected SHA-256 digest and adds a
 * vision projector layer to it without rewriting the original in place. ReadAsync parses the
 * manifest and its weight layers, and OpenProjectorAsync supplies a checksum-verified projector
 * from the native blob store or a download cache. StageAsync backs up the original, records an
 * intent file and writes a separate candidate manifest. After external verification, ActivateAsync
 * swaps the candidate over the original only if the two differ by exactly the added layer;
 * otherwise RemoveCandidateAsync deletes the candidate. All steps share the models root and a
 * "model-repairs" directory under the app data root.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SydeTor.LlmRouting.LocalRuntime;
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.Hosting.Models;

/// <summary>Safe app-owned native-store component. It never authors a new model or alters original blobs.</summary>
public sealed class OllamaVisionArtifactStore(MileVanDataPaths paths, IOptions<OllamaVisionStorageOptions> options) : IOllamaVisionArtifactStore
{
    /// <summary>
    /// Resolved on every access: the configured directory first, then the OLLAMA_MODELS environment
    /// variable, then ".ollama/models" under the user profile.
    /// </summary>
    private string Root => Path.GetFullPath(options.Value.ModelsDirectory ?? Environment.GetEnvironmentVariable("OLLAMA_MODELS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models"));
    private string Repairs => Path.Combine(paths.RootDirectory, "model-repairs");
    /// <summary>
    /// Maps a model name to manifests/host/namespace/name/tag. After normalization, "llava" gives
    /// registry.ollama.ai/library/llava/latest, and "user/llava:7b" gives
    /// registry.ollama.ai/user/llava/7b.
    /// </summary>
    private string ManifestPath(string model)
    {
        // Parent directories are structured identities, never a raw tag used as one filename.
        model = OllamaSetupClient.NormalizeModel(model);
        var colon = model.LastIndexOf(':'); var slash = model.LastIndexOf('/');
        // A colon counts as a tag separator only after the last slash, so a colon inside an
        // earlier segment is not read as a tag.
        var tag = colon > slash ? model[(colon + 1)..] : "latest";
        var name = (colon > slash ? model[..colon] : model).Split('/');
        var parts = name.Length switch { 1 => new[] { "registry.ollama.ai", "library", name[0], tag }, 2 => new[] { "registry.ollama.ai", name[0], name[1], tag }, 3 => new[] { name[0], name[1], name[2], tag }, _ => throw new InvalidDataException("Unsupported native model identity.") };
        // Each segment must be non-empty, not "." or "..", and hold only ASCII letters, digits,
        // '-', '.' or '_'. This keeps the combined path under the manifests directory.
        if (parts.Any(p => p.Length == 0 || p is "." or ".." || p.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))) throw new InvalidDataException("Unsafe native model identity.");
        return Path.Combine([Root, "manifests", .. parts]);
    }
    /// <summary>
    /// Returns bare lowercase hex with no "sha256:" prefix. Callers compare against it with plain
    /// string equality, so expected digests must use the same form.
    /// </summary>
    private static string Digest(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    /// <summary>
    /// Staged manifests are hashed over this compact serialization, not over any pretty-printed
    /// form.
    /// </summary>
    private static byte[] Bytes(JsonObject value) => System.Text.Encoding.UTF8.GetBytes(value.ToJsonString());
    public Task<OllamaVisionArtifact> ReadAsync(string model, string expectedDigest, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        var raw = File.ReadAllBytes(ManifestPath(model));
        // The hash covers the exact file bytes before parsing, so any change on disk, including
        // whitespace, is rejected.
        if (Digest(raw) != expectedDigest) throw new InvalidOperationException("Local model storage does not match the running daemon's exact artifact.");
        var root = JsonNode.Parse(raw)!.AsObject();
        if (root["schemaVersion"]?.GetValue<int>() != 2 || root["layers"] is not JsonArray layers) throw new InvalidDataException("The native manifest schema is unsupported.");
        // A manifest that already has a projector layer is refused rather than extended.
        if (layers.Any(l => l?["mediaType"]?.GetValue<string>() == "application/vnd.ollama.image.projector")) throw new InvalidOperationException("A projector is already installed; a component replacement requires separate diagnosis.");
        var weights = layers.Where(l => l?["mediaType"]?.GetValue<string>() == "application/vnd.ollama.image.model").Select(l => new OllamaWeight(l!["from"]?.GetValue<string>() ?? "", l["digest"]!.GetValue<string>(), l["size"]!.GetValue<long>())).ToArray();
        // Every model layer needs a safe name, a "sha256:"-prefixed digest and a positive size. A
        // manifest with no model layers passes this check with an empty array.
        if (weights.Any(w => !VisionProjectorDiscovery.SafeFile(w.Name) || !ValidDigest(w.Digest) || w.Size <= 0)) throw new InvalidDataException("This import has no complete verifiable weight-file identities.");
        return new OllamaVisionArtifact(model, expectedDigest, root, weights);
    }, ct);
    public async Task<Stream> OpenProjectorAsync(VisionProjector component, Func<Stream, CancellationToken, Task> download, CancellationToken ct)
    {
        // The size must be between 1 byte and 2,147,483,648 bytes (2 GiB).
        if (!VisionProjectorDiscovery.Hex(component.Sha256, 64) || component.Size is <= 0 or > 2_147_483_648L) throw new InvalidDataException("Invalid projector identity.");
        var directory = Path.Combine(Repairs, "components"); Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, component.Sha256 + ".gguf");
        var native = Path.Combine(Root, "blobs", "sha256-" + component.Sha256);
        // If nothing is cached yet but the runtime already stores the blob, the native blob is
        // verified and returned directly, without copying it into the cache.
        if (!File.Exists(path) && File.Exists(native)) { await VerifyAsync(native, component, ct).ConfigureAwait(false); return new FileStream(native, FileMode.Open, FileAccess.Read, FileShare.Read, 131_072, true); }
        if (!File.Exists(path))
        {
            // The partial file gets a unique name so concurrent downloads never share a file. It
            // is verified before being moved into place. Because the move never overwrites, a
            // racing caller that finishes first causes this move to throw.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
            try { await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131_072, true)) await download(target, ct).ConfigureAwait(false); await VerifyAsync(temporary, component, ct).ConfigureAwait(false); File.Move(temporary, path, overwrite: false); }
            finally { File.Delete(temporary); }
        }
        // A cached file is re-hashed on every open, so later corruption is caught.
        await VerifyAsync(path, component, ct).ConfigureAwait(false); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131_072, true);
    }
    private static async Task VerifyAsync(string path, VisionProjector component, CancellationToken ct)
    {
        await using var source = File.OpenRead(path);
        // The length check runs first and skips hashing when sizes differ. The hex comparison
        // ignores case because ToHexString returns uppercase.
        if (source.Length != component.Size || !Convert.ToHexString(await SHA256.HashDataAsync(source, ct)).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The cached projector does not match its verified checksum.");
    }
    public Task<string> StageAsync(OllamaVisionArtifact original, VisionProjector component, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        if (Digest(File.ReadAllBytes(ManifestPath(original.Model))) != original.Digest) throw new InvalidOperationException("The model changed before candidate creation.");
        var native = Path.Combine(Root, "blobs", "sha256-" + component.Sha256);
        // Here only the presence and size of the runtime's blob are checked, not its hash.
        if (!File.Exists(native) || new FileInfo(native).Length != component.Size) throw new InvalidDataException("The runtime did not store the projector blob.");
        // The candidate name has the form "lanverel-vision-" plus a 32-character GUID plus
        // ":candidate". Operation later recovers the repair directory from this exact form.
        var repair = Guid.NewGuid().ToString("N"); var candidate = "lanverel-vision-" + repair + ":candidate"; var directory = Path.Combine(Repairs, repair);
        Directory.CreateDirectory(directory); var originalBytes = File.ReadAllBytes(ManifestPath(original.Model));
        // The manifest is read again and re-checked, so the backup written next is byte-identical
        // to the digest the caller holds.
        if (Digest(originalBytes) != original.Digest) throw new InvalidOperationException("The model changed before backup.");
        File.WriteAllBytes(Path.Combine(directory, "original-manifest.json"), originalBytes);
        // A deep clone leaves original.Manifest unchanged. The projector is appended as the last
        // layer, and ActivateAsync relies on that position.
        var stagedRoot = original.Manifest.DeepClone().AsObject();
        stagedRoot["layers"]!.AsArray().Add(new JsonObject { ["mediaType"] = "application/vnd.ollama.image.projector", ["digest"] = "sha256:" + component.Sha256, ["size"] = component.Size, ["from"] = component.File });
        // candidateDigest in intent.json lets RemoveCandidateAsync delete only a candidate it
        // wrote itself.
        var stagedBytes = Bytes(stagedRoot); File.WriteAllText(Path.Combine(directory, "intent.json"), JsonSerializer.Serialize(new { model = original.Model, originalDigest = original.Digest, candidate, candidateDigest = Digest(stagedBytes), projector = component }));
        var candidatePath = ManifestPath(candidate); Directory.CreateDirectory(Path.GetDirectoryName(candidatePath)!);
        // CreateNew fails if a manifest already exists at the candidate path. Flush(true) asks for
        // the bytes to be written through to disk.
        using var target = new FileStream(candidatePath, FileMode.CreateNew, FileAccess.Write, FileShare.None); target.Write(stagedBytes); target.Flush(true);
        return candidate;
    }, ct);
    public Task<bool> ActivateAsync(OllamaVisionArtifact original, string candidate, VisionRepairResult verified, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        var directory = Operation(candidate);
        var originalBytes = File.ReadAllBytes(Path.Combine(directory, "original-manifest.json"));
        // Activation needs all of these: the backup still matches the original digest, the result
        // is marked repaired for that digest, and a passing proof checked exactly two images
        // against this candidate.
        if (Digest(originalBytes) != original.Digest || !verified.Repaired || verified.OriginalDigest != original.Digest || verified.Proof is not { Passed: true, ImagesChecked: 2 } || verified.Proof.Model != candidate) throw new InvalidDataException("Activation needs the exact preserved original and a verified two-image candidate.");
        var candidateBytes = File.ReadAllBytes(ManifestPath(candidate));
        if (Digest(candidateBytes) != verified.ArtifactDigest || verified.Proof.ArtifactDigest != verified.ArtifactDigest) throw new InvalidDataException("The candidate changed after verification.");
        var candidateRoot = (JsonNode?)JsonNode.Parse(candidateBytes)!.AsObject(); var layers = candidateRoot!["layers"]!.AsArray(); var added = layers.Last()!;
        if (added["mediaType"]?.GetValue<string>() != "application/vnd.ollama.image.projector" || added["digest"]?.GetValue<string>() != "sha256:" + verified.Projector?.Sha256) throw new InvalidDataException("The verified component is not the candidate's only added layer.");
        // After the last (projector) layer is removed, the candidate must deep-equal the backed-up
        // original, so no other field or layer can have changed.
        layers.RemoveAt(layers.Count - 1);
        if (!JsonNode.DeepEquals(candidateRoot, JsonNode.Parse(originalBytes))) throw new InvalidDataException("The candidate changed original model settings or weights.");
        var destination = ManifestPath(original.Model);
        Directory.CreateDirectory(Path.Combine(Repairs, "locks"));
        // The lock file is named by the hash of the model name and opened with FileShare.None. A
        // second activation of the same model fails to open it until this one returns.
        using var modelLock = new FileStream(Path.Combine(Repairs, "locks", Digest(System.Text.Encoding.UTF8.GetBytes(original.Model)) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A missing or changed original returns false instead of throwing, so the caller can tell
        // a lost race from an invalid candidate.
        if (!File.Exists(destination) || Digest(File.ReadAllBytes(destination)) != original.Digest) return false;
        File.WriteAllText(Path.Combine(directory, "verified.json"), JsonSerializer.Serialize(verified));
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { target.Write(candidateBytes); target.Flush(true); }
            ct.ThrowIfCancellationRequested();
            // The original is checked again after the temporary write, just before the overwriting
            // move, to narrow the window for outside changes.
            if (!File.Exists(destination) || Digest(File.ReadAllBytes(destination)) != original.Digest) return false;
            // The move replaces the manifest in a single rename. activated.json records which
            // artifact digest went live.
            File.Move(temporary, destination, overwrite: true); File.WriteAllText(Path.Combine(directory, "activated.json"), JsonSerializer.Serialize(new { original.Model, verified.ArtifactDigest, ActivatedAt = DateTimeOffset.UtcNow }));
            return true;
        }
        finally { File.Delete(temporary); }
    }, ct);
    private string Operation(string candidate)
    {
        var id = candidate.Replace("lanverel-vision-", "", StringComparison.Ordinal).Replace(":candidate", "", StringComparison.Ordinal);
        // The round-trip check rejects any name that merely contains the prefix or suffix, for
        // example one with extra text. It only accepts names built by StageAsync.
        if (!Guid.TryParseExact(id, "N", out _) || candidate != "lanverel-vision-" + id + ":candidate") throw new InvalidDataException("Unowned repair candidate.");
        var directory = Path.Combine(Repairs, id); if (!File.Exists(Path.Combine(directory, "intent.json"))) throw new InvalidDataException("Missing repair intent.");
        return directory;
    }
    /// <summary>
    /// The candidate manifest is deleted only when its current bytes hash to the candidateDigest in
    /// intent.json. A missing or altered file is left alone.
    /// </summary>
    public Task RemoveCandidateAsync(string candidate, CancellationToken ct) => Task.Run(() => { using var intent = JsonDocument.Parse(File.ReadAllText(Path.Combine(Operation(candidate), "intent.json"))); var path = ManifestPath(candidate); if (File.Exists(path) && Digest(File.ReadAllBytes(path)) == intent.RootElement.GetProperty("candidateDigest").GetString()) File.Delete(path); }, ct);
    /// <summary>
    /// Accepts "sha256:" followed by a 64-character value that passes the Hex check.
    /// </summary>
    private static bool ValidDigest(string value) => value.StartsWith("sha256:", StringComparison.Ordinal) && VisionProjectorDiscovery.Hex(value[7..], 64);
}
