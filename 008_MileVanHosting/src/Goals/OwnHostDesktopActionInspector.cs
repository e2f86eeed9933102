/*
 * Turns the saved result of a call to one of this host's desktop.* tools into an outcome
 * inspection; other receipts get none.
 */
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>Settles a desktop action of this host's desktop tools (<c>desktop.*</c>) from the result it saved.</summary>
internal sealed class OwnHostDesktopActionInspector(ICapabilityCatalog? catalog) : ICodingGoalOutcomeInspector
{
    public string Identity => "milevan.host.desktop-action/v1";

    /// <summary>
    /// The case-sensitive desktop. prefix and a tool found in the catalog must both hold; otherwise
    /// this yields null.
    /// </summary>
    public Task<CodingGoalOutcomeInspection?> InspectAsync(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default) =>
        Task.FromResult(target.ToolName.StartsWith("desktop.", StringComparison.Ordinal) && OwnHostReceiptEvidence.Tool(catalog, target) is not null
            ? OwnHostReceiptEvidence.FromSavedResult(goal, target, "The desktop action")
            : null);
}
