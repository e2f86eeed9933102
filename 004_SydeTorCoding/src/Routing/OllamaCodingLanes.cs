using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.Coding.Routing;

/// <summary>Joins the models an Ollama server reports as installed to the configured lanes.</summary>
public static class OllamaCodingLanes
{
    /// <summary>Provider id of Ollama lanes.</summary>
    public const string Provider = "Ollama";

    /// <summary>
    /// The lanes with each Ollama lane bound to the installed artifact of its model, and one new lane
    /// for each installed model that no lane names. A lane for a model the host pulled (a managed
    /// artifact) that is no longer installed is dropped. An abliterated model is preferred on decline
    /// when <paramref name="preferOnDecline"/> is on and its saved preference does not turn that off.
    /// </summary>
    public static IEnumerable<CodingLane> Merge(
        IReadOnlyList<CodingLane> lanes,
        string endpoint,
        IReadOnlyList<OllamaInstalledModel> installed,
        IReadOnlyList<LocalModelPreference>? preferences,
        bool preferOnDecline,
        IReadOnlyList<ManagedOllamaArtifact>? managed = null)
    {
        var merged = new List<CodingLane>();
        foreach (var lane in lanes)
        {
            if (!IsOllama(lane))
            {
                merged.Add(lane);
                continue;
            }
            var model = installed.FirstOrDefault(m => SameModel(m.Name, lane.Model));
            if (model is not null)
                merged.Add(Bind(lane, endpoint, model, preferences, preferOnDecline));
            else if (managed?.Any(a => a.Matches(endpoint, lane.Model)) != true)
                merged.Add(lane);
        }

        var priority = lanes.Count == 0 ? 50 : lanes.Max(l => l.Priority) + 1;
        foreach (var model in installed.Where(m => !merged.Any(l => IsOllama(l) && SameModel(l.Model, m.Name))))
        {
            var lane = new CodingLane("ollama-" + model.Name.Replace(':', '-'), Provider, model.Name)
            {
                Description = "Installed Ollama model (" + endpoint + ")",
                Priority = priority++,
                SelectionGroup = Provider,
            };
            merged.Add(Bind(lane, endpoint, model, preferences, preferOnDecline));
        }
        return merged;
    }

    /// <summary>Whether <paramref name="lane"/> runs <paramref name="model"/>: same model name, and the same digest when the lane is bound to one.</summary>
    public static bool MatchesInstalledModel(CodingLane lane, OllamaInstalledModel model) =>
        IsOllama(lane) && SameModel(lane.Model, model.Name)
        && (lane.ArtifactBinding is null || ManagedOllamaArtifact.SameDigest(lane.ArtifactBinding.Digest, model.Digest));

    private static CodingLane Bind(
        CodingLane lane, string endpoint, OllamaInstalledModel model,
        IReadOnlyList<LocalModelPreference>? preferences, bool preferOnDecline)
    {
        var classification = LocalModelBehaviors.Classify(endpoint, model, preferences);
        var preference = LocalModelBehaviors.Preference(endpoint, model, preferences);
        return lane with
        {
            ArtifactBinding = string.IsNullOrWhiteSpace(model.Digest) ? null : new OllamaArtifactBinding(endpoint, model.Name, model.Digest),
            ModelLocation = model.IsOnDevice ? CodingModelLocations.ReviewedEndpoint(Provider, endpoint) : CodingModelLocation.Unknown,
            LocalInferenceRoute = model.IsOnDevice && CodingModelLocations.ReviewedEndpoint(Provider, endpoint) == CodingModelLocation.ThisComputer
                ? new CodingLocalInferenceRoute(Provider, model.Name, endpoint) : null,
            ReducedRefusal = lane.ReducedRefusal || classification.ReducedRefusal,
            PreferOnDecline = lane.PreferOnDecline
                || (preferOnDecline && classification.ReducedRefusal && preference?.UseOnDecline != false),
        };
    }

    private static bool IsOllama(CodingLane lane) => lane.Provider.Equals(Provider, StringComparison.OrdinalIgnoreCase);

    private static bool SameModel(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) && ManagedOllamaArtifact.ModelKey(left) == ManagedOllamaArtifact.ModelKey(right);
}
