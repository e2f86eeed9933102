namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// The model that makes brokered selection decisions: provider, endpoint, model, the vault name of
/// its key (none for a local Ollama) and how long one decision may take.
/// </summary>
public sealed record DecisionConnection
{
    /// <summary>Provider id, e.g. <c>ollama</c> or <c>openai</c>.</summary>
    public string Provider { get; init; } = "ollama";

    /// <summary>The provider's base address.</summary>
    public string Endpoint { get; init; } = "";

    /// <summary>The deciding model.</summary>
    public string Model { get; init; } = "";

    /// <summary>Vault name of the API key; null when the provider needs none.</summary>
    public string? CredentialName { get; init; }

    /// <summary>Seconds one decision may take.</summary>
    public int TimeoutSeconds { get; init; } = 30;
}
