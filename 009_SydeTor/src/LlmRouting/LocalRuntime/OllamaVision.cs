using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>One weight file of an installed model: its source file name, digest and size.</summary>
public sealed record OllamaWeight(string Name, string Digest, long Size);

/// <summary>An installed model's manifest as read from Ollama's storage, pinned to its digest.</summary>
public sealed record OllamaVisionArtifact(string Model, string Digest, JsonObject Manifest, IReadOnlyList<OllamaWeight> Weights);

/// <summary>A vision projector file that gives a model image input: its file name, SHA-256 and size.</summary>
public sealed record VisionProjector(string File, string Sha256, long Size);

/// <summary>The check that a repaired model reads images: which model and artifact, how many images it read right.</summary>
public sealed record VisionProof(string Model, string ArtifactDigest, bool Passed, int ImagesChecked);

/// <summary>The outcome of adding a projector to a model.</summary>
public sealed record VisionRepairResult(bool Repaired, string OriginalDigest, string ArtifactDigest, VisionProjector? Projector, VisionProof? Proof);

/// <summary>Keeps the manifests and projector files of a vision repair.</summary>
public interface IOllamaVisionArtifactStore
{
    /// <summary>The installed model's manifest, refused unless its digest is <paramref name="expectedDigest"/>.</summary>
    Task<OllamaVisionArtifact> ReadAsync(string model, string expectedDigest, CancellationToken ct);

    /// <summary>The verified projector file, downloaded through <paramref name="download"/> when not cached.</summary>
    Task<Stream> OpenProjectorAsync(VisionProjector component, Func<Stream, CancellationToken, Task> download, CancellationToken ct);

    /// <summary>A candidate model: the original plus the projector; returns its name.</summary>
    Task<string> StageAsync(OllamaVisionArtifact original, VisionProjector component, CancellationToken ct);

    /// <summary>Puts a verified candidate in the original's place; false when the original changed.</summary>
    Task<bool> ActivateAsync(OllamaVisionArtifact original, string candidate, VisionRepairResult verified, CancellationToken ct);

    /// <summary>Removes a candidate.</summary>
    Task RemoveCandidateAsync(string candidate, CancellationToken ct);
}

/// <summary>Checks on projector identities.</summary>
public static class VisionProjectorDiscovery
{
    /// <summary>Whether <paramref name="value"/> is exactly <paramref name="length"/> hexadecimal digits.</summary>
    public static bool Hex(string? value, int length) =>
        value is not null && value.Length == length && value.All(char.IsAsciiHexDigit);

    /// <summary>Whether <paramref name="name"/> is a plain file name (no folder, no "..").</summary>
    public static bool SafeFile(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name is not ("." or "..")
        && name.IndexOfAny(['/', '\\', ':']) < 0 && !name.Any(char.IsControl);
}
