namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A provider's saved connection settings.</summary>
public sealed class LlmProviderSettings
{
    /// <summary>The provider these settings belong to.</summary>
    public string ProviderName { get; set; } = "";

    /// <summary>Whether the provider may be used.</summary>
    public bool IsEnabled { get; set; }

    /// <summary>The server address; null keeps the provider's own.</summary>
    public string? Endpoint { get; set; }

    /// <summary>The model used when a call names none.</summary>
    public string? DefaultModel { get; set; }

    /// <summary>Whether a failed health check turned the provider off until it passes again.</summary>
    public bool DisabledByHealthCheck { get; set; }

    /// <summary>A key saved with the settings (older hosts kept keys here).</summary>
    public string? ApiKey { get; set; }
}
