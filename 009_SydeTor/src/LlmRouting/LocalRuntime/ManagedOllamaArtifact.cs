namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Where a model pulled through the host stands.</summary>
public enum ManagedOllamaState
{
    /// <summary>A pull was started and its outcome is not yet confirmed.</summary>
    Observed,
    /// <summary>A pull is waiting to run.</summary>
    Pending,
    /// <summary>The server confirmed the pulled artifact.</summary>
    Installed,
    /// <summary>The download finished.</summary>
    Completed,
    /// <summary>An exact installed version was confirmed for use.</summary>
    Activated,
}

/// <summary>A model the host pulled into an Ollama server: the installed and the admitted artifact digests.
/// Requests for it pass only with the admitted digest.</summary>
public sealed record ManagedOllamaArtifact(
    string Endpoint,
    string Model,
    Guid OperationId,
    string? InstalledDigest,
    string? AdmittedDigest,
    ManagedOllamaState State)
{
    /// <summary>An endpoint reduced to scheme, lower-case host, port and path (no trailing slash, no /v1).</summary>
    public static string EndpointKey(string? endpoint)
    {
        var text = endpoint?.Trim() ?? "";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return text.TrimEnd('/');
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) path = path[..^3];
        return $"{uri.Scheme}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}{path}";
    }

    /// <summary>A model name in lower case with ":latest" when it names no tag.</summary>
    public static string ModelKey(string model)
    {
        var name = model.Trim().ToLowerInvariant();
        return name.Contains(':') ? name : name + ":latest";
    }

    /// <summary>Whether two digests name the same artifact ("sha256:" optional, any case); an empty digest matches nothing.</summary>
    public static bool SameDigest(string? left, string? right)
    {
        static string Bare(string digest) =>
            (digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..] : digest).ToLowerInvariant();
        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && Bare(left) == Bare(right);
    }

    /// <summary>Whether this row is for <paramref name="model"/> on <paramref name="endpoint"/>.</summary>
    public bool Matches(string? endpoint, string model) =>
        EndpointKey(endpoint) == EndpointKey(Endpoint) && ModelKey(model) == ModelKey(Model);

    /// <summary>Whether <paramref name="installed"/> on <paramref name="endpoint"/> is this row's installed artifact.</summary>
    public bool MatchesInstalled(string? endpoint, OllamaInstalledModel installed) =>
        Matches(endpoint, installed.Name) && SameDigest(InstalledDigest, installed.Digest);

    /// <summary>
    /// Whether <paramref name="installed"/> on <paramref name="endpoint"/> may serve requests: a model the host did not
    /// pull may; a pulled one only once its admitted digest is the installed artifact's, never while its pull is unconfirmed.
    /// </summary>
    public static bool Allows(IEnumerable<ManagedOllamaArtifact> artifacts, string? endpoint, OllamaInstalledModel installed) =>
        artifacts.LastOrDefault(a => a.Matches(endpoint, installed.Name)) is not { } managed
        || (managed.State != ManagedOllamaState.Observed && SameDigest(managed.AdmittedDigest, installed.Digest));
}

/// <summary>One exact installed artifact a lane or request is bound to.</summary>
public sealed record OllamaArtifactBinding(string Endpoint, string Model, string Digest)
{
    /// <summary>Whether the binding is for <paramref name="model"/> on <paramref name="endpoint"/>.</summary>
    public bool Matches(string? endpoint, string model) =>
        ManagedOllamaArtifact.EndpointKey(endpoint) == ManagedOllamaArtifact.EndpointKey(Endpoint)
        && ManagedOllamaArtifact.ModelKey(model) == ManagedOllamaArtifact.ModelKey(Model);
}
