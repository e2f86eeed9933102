namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>The person's classification of one installed local artifact, and whether it is tried when another model declines.</summary>
public sealed record LocalModelPreference(
    string Endpoint,
    string Model,
    string Digest,
    LocalModelBehavior Behavior,
    bool UseOnDecline,
    string? PublisherUrl = null);
