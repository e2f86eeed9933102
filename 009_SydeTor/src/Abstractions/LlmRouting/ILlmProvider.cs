namespace SydeTor.Abstractions.LlmRouting;

/// <summary>One model provider: a client of one model server's API.</summary>
public interface ILlmProvider
{
    /// <summary>The name lanes, settings and keys refer to this provider by.</summary>
    string ProviderName { get; }

    /// <summary>Whether the server answers and accepts the credentials, with a short message.</summary>
    Task<(bool Success, string Message)> TestConnectivityAsync();

    /// <summary>The model ids the server offers.</summary>
    Task<List<string>> GetAvailableModelsAsync();

    /// <summary>Whether <paramref name="model"/> takes images.</summary>
    bool SupportsVision(string model);

    /// <summary>One model call: the messages and the tools offered, answered with text or tool calls.</summary>
    Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default);
}
