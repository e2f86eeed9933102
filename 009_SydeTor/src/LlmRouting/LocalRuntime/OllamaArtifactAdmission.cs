namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Decides, before a request is sent to Ollama, whether the model's artifact may be used, and
/// holds pulls and activations of that model off until the request is done.</summary>
public interface IOllamaArtifactAdmission
{
    /// <summary>Admits <paramref name="model"/> as seen at <paramref name="snapshotDigest"/>; throws when it is held.</summary>
    Task<OllamaArtifactDispatchLease> AdmitAsync(string endpoint, string model, string? snapshotDigest, CancellationToken ct);

    /// <summary>Admits the artifact a native lane selected.</summary>
    Task<OllamaArtifactDispatchLease> AdmitNativeAsync(string endpoint, string model, OllamaArtifactBinding? selected, CancellationToken ct);

    /// <summary>Admits the model and digest <paramref name="requested"/> resolves, once the endpoint is known.</summary>
    Task<OllamaArtifactDispatchLease> AdmitAsync(string endpoint, Func<Task<(string Model, string? SnapshotDigest)>> requested, CancellationToken ct);
}

/// <summary>An admitted request: holds its fence until disposed, and names the admitted digest, if any.</summary>
public sealed class OllamaArtifactDispatchLease(IDisposable fence, string? admittedDigest) : IDisposable
{
    /// <summary>The digest the request is admitted for; null when the model is not managed.</summary>
    public string? AdmittedDigest { get; } = admittedDigest;

    /// <inheritdoc />
    public void Dispose() => fence.Dispose();
}
