namespace SydeTor.Abstractions.LlmRouting;

/// <summary>What each provider's models can do.</summary>
public interface ILlmCapabilitiesService
{
    /// <summary>Whether the model takes images.</summary>
    bool SupportsVision(string provider, string model);

    /// <summary>The provider's models that take images.</summary>
    IEnumerable<string> GetVisionCapableModels(string provider);

    /// <summary>The providers that have models that take images.</summary>
    IEnumerable<string> GetVisionCapableProviders();

    /// <summary>Reads the capabilities anew.</summary>
    Task RefreshCapabilitiesAsync();

    /// <summary>Everything known of one model.</summary>
    LlmModelCapability GetModelCapability(string provider, string model);
}

/// <summary>What one model can do.</summary>
public sealed class LlmModelCapability
{
    /// <summary>The provider.</summary>
    public string Provider { get; set; } = "";

    /// <summary>The model.</summary>
    public string Model { get; set; } = "";

    /// <summary>Takes images.</summary>
    public bool SupportsVision { get; set; }

    /// <summary>Takes tool definitions.</summary>
    public bool SupportsFunctionCalling { get; set; }

    /// <summary>Streams its answer.</summary>
    public bool SupportsStreaming { get; set; }

    /// <summary>Makes embeddings.</summary>
    public bool SupportsEmbeddings { get; set; }
}
