namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Classifies local models by name and compares local server endpoints.</summary>
public static class LocalModelBehaviors
{
    private static readonly string[] ReducedRefusalMarkers = ["abliterat", "uncensored", "unfiltered"];

    /// <summary>
    /// A model whose name or family names abliteration or an uncensored build is Abliterated;
    /// any other is Ollama.
    /// </summary>
    public static LocalModelClassification Classify(string? model, string? family = null)
        => new(ReducedRefusalMarkers.Any(marker =>
                (model ?? "").Contains(marker, StringComparison.OrdinalIgnoreCase)
                || (family ?? "").Contains(marker, StringComparison.OrdinalIgnoreCase))
            ? LocalModelBehavior.Abliterated
            : LocalModelBehavior.Ollama);

    /// <summary>
    /// The endpoint reduced to scheme, lower-case host, port and path without a trailing slash, so
    /// two spellings of one server compare equal; a text that is no absolute address is trimmed only.
    /// </summary>
    public static string EndpointKey(string? endpoint)
    {
        var text = endpoint?.Trim() ?? "";
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            ? $"{uri.Scheme}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}{uri.AbsolutePath.TrimEnd('/')}"
            : text.TrimEnd('/');
    }
}
