namespace SydeTor.LlmRouting.Configuration;

/// <summary>A model server the person added: an Ollama, LM Studio, OpenRouter or other OpenAI-compatible endpoint.</summary>
public sealed record ConfiguredModelSource
{
    /// <summary>The kinds a source may be.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["Ollama", "LMStudio", "OpenRouter", "Compatible"];

    /// <summary>This source's stable id.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The name the person gave it; a Compatible source's provider goes by this name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Ollama, LMStudio, OpenRouter or Compatible.</summary>
    public string Kind { get; set; } = "Compatible";

    /// <summary>The server address.</summary>
    public string? Endpoint { get; set; }

    /// <summary>The model its lane uses.</summary>
    public string? Model { get; set; }

    /// <summary>Whether it is in use.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether the server wants an API key.</summary>
    public bool RequiresApiKey { get; set; } = true;

    /// <summary>An environment variable (or .env entry) that holds the key.</summary>
    public string? ApiKeyEnvironmentVariable { get; set; }

    /// <summary>Whether the model takes images.</summary>
    public bool SupportsImages { get; set; }

    /// <summary>Whether the model's reasoning is sent back to it on the next call.</summary>
    public bool PreserveReasoning { get; set; }

    /// <summary>The provider name its calls go through: the kind, or for a Compatible source its name.</summary>
    public string Provider => Kind == "Compatible" ? Name : Kind;

    /// <summary>Throws <see cref="ArgumentException"/> when the source can't be used: no name, an unknown kind,
    /// an endpoint that is not an absolute http(s) address, no model where one is required, or (with
    /// <paramref name="requireApiKey"/>) a key that would go to another machine over plain http.</summary>
    public void Validate(bool requireModel = false, bool requireApiKey = false, bool optionalModel = false)
    {
        if (string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("A model source needs a name.");
        if (!Kinds.Contains(Kind))
            throw new ArgumentException($"Model source '{Name}' has an unknown kind '{Kind}'.");
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException($"Model source '{Name}' needs an http or https endpoint.");
        if (requireModel && !optionalModel && string.IsNullOrWhiteSpace(Model))
            throw new ArgumentException($"Model source '{Name}' needs a model.");
        if (requireApiKey && RequiresApiKey && uri.Scheme == "http" && !uri.IsLoopback)
            throw new ArgumentException($"Model source '{Name}' would send its API key unencrypted; use https.");
    }
}
