namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Sends a call to the provider the routing settings or the request's overrides choose.</summary>
public interface ILlmRouter
{
    /// <summary>One model call for <paramref name="functionType"/> (the kind of work, e.g. coding-assistant).</summary>
    Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default);
}
