namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>What an Ollama server has: its version and its installed models.</summary>
public sealed record OllamaInventory(string Endpoint, string Version, IReadOnlyList<OllamaInstalledModel> Models);

/// <summary>One model an Ollama server lists.</summary>
public sealed record OllamaInstalledModel(string Name, string Digest, long SizeBytes)
{
    /// <summary>What the server says the model can do (completion, tools, vision, thinking, ...).</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    /// <summary>False for a model the server only forwards to a remote host.</summary>
    public bool IsOnDevice { get; init; } = true;

    /// <summary>Whether the model takes tool definitions.</summary>
    public bool SupportsTools => Capabilities.Contains("tools", StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the model takes images.</summary>
    public bool SupportsVision => Capabilities.Contains("vision", StringComparer.OrdinalIgnoreCase);
}

/// <summary>One line of a pull's streamed progress.</summary>
public sealed record OllamaPullProgress(string Status, string? Digest = null, long? Total = null, long? Completed = null)
{
    /// <summary>The share of the current layer received, 0 to 100, when its size is known.</summary>
    public double? Percent => Total is > 0 && Completed is { } done ? Math.Clamp(done * 100.0 / Total.Value, 0, 100) : null;
}

/// <summary>The outcome of a short test chat with a model.</summary>
public sealed record OllamaModelTest(string Model, bool Success, string Message);
