using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>An open model repository with GGUF files that Ollama can pull as "hf.co/{repository}:{quantization}".</summary>
public sealed record OpenModelCandidate(string Repository, long Downloads, DateTimeOffset? UpdatedAt, string? License, bool Gated, LocalModelClassification Classification)
{
    /// <summary>The repository's page.</summary>
    public string Url => "https://huggingface.co/" + Repository;
}

/// <summary>One GGUF file of a repository as an Ollama model name, with its quantization and size.</summary>
public sealed record OpenModelDownload(string Model, string Quantization, long SizeBytes);

/// <summary>A repository and the downloads it offers.</summary>
public sealed record OpenModelDetails(OpenModelCandidate Candidate, IReadOnlyList<OpenModelDownload> Downloads);

/// <summary>An open model to start from.</summary>
public sealed record OpenModelExample(string Model);

/// <summary>Searches the Hugging Face model hub for GGUF models that Ollama can pull, and lists a repository's files.</summary>
public sealed partial class OpenModelDiscovery(IHttpClientFactory? httpClientFactory = null)
{
    private const string Hub = "https://huggingface.co";
    private static readonly HttpClient Shared = new();

    /// <summary>Two small models that make tool calls.</summary>
    public static IReadOnlyList<OpenModelExample> Examples { get; } =
    [
        new("hf.co/Qwen/Qwen3-8B-GGUF:Q4_K_M"),
        new("hf.co/unsloth/gpt-oss-20b-GGUF:Q4_K_M"),
    ];

    /// <summary>Up to 30 GGUF repositories matching <paramref name="query"/>, by downloads or, with <paramref name="newest"/>, by update.</summary>
    public async Task<IReadOnlyList<OpenModelCandidate>> SearchAsync(string query, bool newest, CancellationToken ct = default)
    {
        var uri = $"{Hub}/api/models?filter=gguf&search={Uri.EscapeDataString(query.Trim())}&sort={(newest ? "lastModified" : "downloads")}&direction=-1&limit=30";
        var list = await Client().GetFromJsonAsync<JsonArray>(uri, ct).ConfigureAwait(false) ?? [];
        return list.OfType<JsonObject>().Select(Candidate).Where(c => c.Repository.Length > 0).ToArray();
    }

    /// <summary>The repository's GGUF files as pullable models, smallest first.</summary>
    public async Task<OpenModelDetails> InspectAsync(string repository, CancellationToken ct = default)
    {
        var info = await Client().GetFromJsonAsync<JsonObject>($"{Hub}/api/models/{repository}?blobs=true", ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"{repository} was not found.");
        var downloads = (info["siblings"] as JsonArray ?? [])
            .Select(s => ((string?)s?["rfilename"] ?? "", (long?)s?["size"] ?? 0))
            .Where(f => f.Item1.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && !f.Item1.Contains("mmproj", StringComparison.OrdinalIgnoreCase))
            .Select(f => (Quantization: Quantization().Match(f.Item1).Value.ToUpperInvariant(), Size: f.Item2))
            .Where(f => f.Quantization.Length > 0)
            .GroupBy(f => f.Quantization)
            .Select(g => new OpenModelDownload($"hf.co/{repository}:{g.Key}", g.Key, g.Sum(f => f.Size)))
            .OrderBy(d => d.SizeBytes)
            .ToArray();
        return new OpenModelDetails(Candidate(info), downloads);
    }

    private static OpenModelCandidate Candidate(JsonObject model)
    {
        var repository = (string?)model["id"] ?? (string?)model["modelId"] ?? "";
        var tags = (model["tags"] as JsonArray ?? []).Select(t => (string?)t).OfType<string>().ToArray();
        var license = tags.FirstOrDefault(t => t.StartsWith("license:", StringComparison.Ordinal))?["license:".Length..];
        var gated = model["gated"] is JsonValue g && (g.TryGetValue<bool>(out var flag) ? flag : g.TryGetValue<string>(out var mode) && mode is not ("" or "false"));
        return new OpenModelCandidate(
            repository,
            (long?)model["downloads"] ?? 0,
            DateTimeOffset.TryParse((string?)model["lastModified"], out var updated) ? updated : null,
            license,
            gated,
            LocalModelBehaviors.Classify(repository, string.Join(' ', tags)));
    }

    private HttpClient Client() => httpClientFactory?.CreateClient("OpenModels") ?? Shared;

    [GeneratedRegex(@"(?i)(IQ\d_[A-Z0-9_]+|Q\d_K(_[SML])?|Q\d_\d|F16|BF16|F32)")]
    private static partial Regex Quantization();
}
