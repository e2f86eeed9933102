/*
 * Turns the saved result of a call to one of this host's computer.* tools into an outcome
 * inspection; other receipts get none.
 */
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>Settles a computer action of this host's computer tools (<c>computer.*</c>) from the result it saved.</summary>
internal sealed class OwnHostComputerActionInspector(ICapabilityCatalog? catalog) : ICodingGoalOutcomeInspector
{
    public string Identity => "milevan.host.computer-action/v1";

    /// <summary>
    /// The case-sensitive computer. prefix and a tool found in the catalog must both hold;
    /// otherwise this yields null.
    /// </summary>
    public Task<CodingGoalOutcomeInspection?> InspectAsync(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default) =>
        Task.FromResult(target.ToolName.StartsWith("computer.", StringComparison.Ordinal) && OwnHostReceiptEvidence.Tool(catalog, target) is not null
            ? OwnHostReceiptEvidence.FromSavedResult(goal, target, "The computer action")
            : null);
}
