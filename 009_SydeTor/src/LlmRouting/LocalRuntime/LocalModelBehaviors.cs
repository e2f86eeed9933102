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
            : LocalModelBehavior.Ollama)
        {
            Evidence = ReducedRefusalMarkers.FirstOrDefault(marker => (model ?? "").Contains(marker, StringComparison.OrdinalIgnoreCase)
                || (family ?? "").Contains(marker, StringComparison.OrdinalIgnoreCase)) is { } found
                ? $"Its name says \"{found}\"; that is the publisher's description, not a tested result."
                : "Its name carries no abliterated or uncensored marker.",
        };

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

    /// <summary>The saved preference for exactly this installed artifact (endpoint, model and digest), or null.</summary>
    public static LocalModelPreference? Preference(string? endpoint, OllamaInstalledModel model, IReadOnlyList<LocalModelPreference>? preferences)
        => preferences?.LastOrDefault(p => p is not null
            && EndpointKey(p.Endpoint) == EndpointKey(endpoint)
            && string.Equals(p.Model, model.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Digest, model.Digest, StringComparison.OrdinalIgnoreCase));

    /// <summary>The person's classification of the installed artifact when saved, else the one its name implies.</summary>
    public static LocalModelClassification Classify(string? endpoint, OllamaInstalledModel model, IReadOnlyList<LocalModelPreference>? preferences)
        => Preference(endpoint, model, preferences) is { } saved
            ? new(saved.Behavior) { Evidence = "You set this for the installed version." }
            : Classify(model.Name);
}
