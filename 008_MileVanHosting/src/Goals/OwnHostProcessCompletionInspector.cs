using System.Text.Json.Nodes;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>
/// Settles calls that ran a local process of this host: a process the host saw finish, or a launch the operating
/// system refused before any process started.
/// </summary>
internal sealed class OwnHostProcessCompletionInspector(ICapabilityCatalog? catalog) : ICodingGoalOutcomeInspector
{
    /// <summary>The longest command line Windows starts a process with, in characters.</summary>
    private const int WindowsCommandLineLimit = 32_767;

    public string Identity => "milevan.host.process-completion/v1";

    public Task<CodingGoalOutcomeInspection?> InspectAsync(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default)
    {
        var runsProcess = OwnHostReceiptEvidence.Tool(catalog, target)?.SideEffect is
            ToolSideEffect.ProcessExec or ToolSideEffect.Execute or ToolSideEffect.ShellNetwork;
        return Task.FromResult(runsProcess && target.LocalProcessCompleted
            ? OwnHostReceiptEvidence.FromSavedResult(goal, target, "The local process of")
            : null);
    }

    /// <summary>A launch whose command line is longer than Windows accepts, which failed as too long: no process started.</summary>
    public CodingGoalOutcomeInspection? InspectLegacyOversizedLaunch(ContinualToolReceipt target, string commandJson)
    {
        var length = CommandLength(commandJson);
        if (length <= WindowsCommandLineLimit || target.Result is null ||
            !target.Result.Contains("too long", StringComparison.OrdinalIgnoreCase)) return null;
        return new CodingGoalOutcomeInspection(ContinualReceiptResolutionOutcome.NotDone,
            $"The launch command was {length} characters, over the {WindowsCommandLineLimit}-character Windows command line, " +
            $"and failed before any process started: {target.Result}");
    }

    /// <summary>A launch the operating system denied: no process started.</summary>
    public CodingGoalOutcomeInspection? InspectLegacyDeniedLaunch(ContinualToolReceipt target, string commandJson)
    {
        if (target.Result is null || !target.Result.Contains("access is denied", StringComparison.OrdinalIgnoreCase) &&
            !target.Result.Contains("permission denied", StringComparison.OrdinalIgnoreCase)) return null;
        return new CodingGoalOutcomeInspection(ContinualReceiptResolutionOutcome.NotDone,
            $"The launch of a {CommandLength(commandJson)}-character command was denied before any process started: {target.Result}");
    }

    /// <summary>The length of the command the call launched (its "command" text, else the whole input).</summary>
    private static int CommandLength(string commandJson)
    {
        var input = JsonNode.Parse(commandJson) as JsonObject;
        return input?["command"] is JsonValue value && value.TryGetValue<string>(out var command) ? command.Length : commandJson.Length;
    }
}
