namespace SydeTor.Coding.Routing;

/// <summary>A model served on this computer: the provider, the model and the loopback endpoint serving it.</summary>
public sealed record CodingLocalInferenceRoute(string Provider, string Model, string Endpoint)
{
    /// <summary>Whether this route serves <paramref name="model"/> of <paramref name="provider"/>.</summary>
    public bool Matches(string provider, string model) =>
        string.Equals(Provider, provider, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Model, model, StringComparison.OrdinalIgnoreCase);
}
