using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>
/// Settles a call of a tool that runs inside this host (registered here, not relayed to an MCP server) from the
/// result it saved.
/// </summary>
internal sealed class InProcessToolCompletionInspector(ICapabilityCatalog? catalog) : ICodingGoalOutcomeInspector
{
    public string Identity => "milevan.host.in-process-tool/v1";

    public Task<CodingGoalOutcomeInspection?> InspectAsync(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default) =>
        Task.FromResult(OwnHostReceiptEvidence.Tool(catalog, target) is { } tool && tool.ProtocolBoundary != "mcp"
            ? OwnHostReceiptEvidence.FromSavedResult(goal, target, "The in-process tool")
            : null);
}
