using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>
/// What the host itself saved about a call whose completion was never recorded: the call's own result, written
/// before the worker stopped. The own-host inspectors settle their tool families from it, never by replaying.
/// </summary>
internal static class OwnHostReceiptEvidence
{
    /// <summary>The tool this host registered for <paramref name="receipt"/>, or <c>null</c>.</summary>
    public static ToolDescriptor? Tool(ICapabilityCatalog? catalog, ContinualToolReceipt receipt) =>
        catalog?.All().FirstOrDefault(tool => tool.ToolId == receipt.ToolName);

    /// <summary>
    /// The outcome that the saved result shows (failed for an error, else done); <c>null</c> when the call saved no
    /// result or belongs to another goal.
    /// </summary>
    public static CodingGoalOutcomeInspection? FromSavedResult(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, string what)
    {
        if (goal.Id != target.ObjectiveId || goal.Mission is not null || string.IsNullOrWhiteSpace(target.Result)) return null;
        var excerpt = target.Result.Length <= 400 ? target.Result : target.Result[..400];
        return new CodingGoalOutcomeInspection(
            target.IsError ? ContinualReceiptResolutionOutcome.Failed : ContinualReceiptResolutionOutcome.Done,
            $"{what} {target.ToolName} ({target.ToolCallId}) saved its result before its completion was recorded: {excerpt}");
    }
}
