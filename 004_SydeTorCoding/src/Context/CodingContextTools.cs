using SydeTor.Abstractions.Context;
using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Context;

/// <summary>The context engine's search tool.</summary>
public static class CodingContextTools
{
    /// <summary>The search tool's id.</summary>
    public const string SearchToolId = "context.search";

    /// <summary>A search of the workspace's markdown and skills.</summary>
    public sealed record SearchInput(string Query);

    /// <summary>The rendered context pack, or why there is none.</summary>
    public sealed record SearchOutput(string? Context, int Items, string? Error = null);

    /// <summary>
    /// Builds the search tool. <paramref name="root"/> and <paramref name="options"/> are read on
    /// every call. The configuration switch (<c>Coding:ContextEngine:Enabled</c>) turns the tool
    /// off outright; otherwise the turn's override, then the host's availability decides.
    /// </summary>
    public static ToolDescriptor CreateSearchTool(ICodingContextPackEngine engine, Func<string> root,
        Func<CodingOptions> options, ICodingContextEngineAvailability availability,
        CodingContextTurnOverrides? turnOverrides, string protocolBoundary) =>
        ToolDescriptor.Create<SearchInput, SearchOutput>(SearchToolId, protocolBoundary,
            "Search the workspace's markdown files and skills for a topic. Returns the matching sections with their files.",
            ToolCostClass.CheapRead, ToolSideEffect.ReadOnly, async (input, ct) =>
            {
                if (string.IsNullOrWhiteSpace(input.Query)) return new(null, 0, "A query is required.");
                var settings = options().ContextEngine;
                var enabled = settings.Enabled
                    && (turnOverrides?.Current ?? await availability.IsEnabledAsync(ct).ConfigureAwait(false));
                if (!enabled) return new(null, 0, "The context engine is turned off.");
                var pack = await engine.BuildAsync(root(), input.Query.Trim(), settings, ct).ConfigureAwait(false);
                return new(KnowledgeContextPackFormatter.Render(pack, "coding-context", 1), pack.Items.Count);
            }, ["context", "search", "markdown", "docs", "skills"], dataAccess: ToolDataAccessClass.Private, idempotent: true);
}
