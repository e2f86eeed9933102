using SydeTor.Abstractions.Context;

namespace SydeTor.Coding.Context;

/// <summary>Builds a <c>coding-turn</c> context pack from a workspace.</summary>
public interface ICodingContextPackEngine
{
    /// <summary>Searches the workspace under <paramref name="workspaceRoot"/> for <paramref name="query"/>.</summary>
    Task<ContextPack> BuildAsync(string workspaceRoot, string query, CodingContextEngineOptions options,
        CancellationToken ct = default);
}
