namespace MileVan.Hosting.Models;

/// <summary>Where Ollama keeps its models on this machine (Coding:OllamaVisionStorage); null means OLLAMA_MODELS or ~/.ollama/models.</summary>
public sealed class OllamaVisionStorageOptions
{
    /// <summary>The models folder.</summary>
    public string? ModelsDirectory { get; set; }
}
