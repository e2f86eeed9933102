/*
 * Re-examines a failed codex.mcp_tool external-action receipt on Windows by matching it against
 * the goal's conversation transcript. If exactly one assistant call and one error result share the
 * receipt's tool call id and agree with it, their command JSON goes to
 * OwnHostProcessCompletionInspector for classification as a legacy oversized or denied launch. Any
 * mismatch returns null, so no inspection is reported.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

internal sealed class LegacyShellLaunchOutcomeInspector(
    FileAgentSessionStore transcripts,ICapabilityCatalog catalog):ICodingGoalOutcomeInspector
{
    public string Identity=>"milevan.host.legacy-shell-launch/v2";
    public async Task<CodingGoalOutcomeInspection?> InspectAsync(
        ContinualObjectiveSnapshot goal,ContinualToolReceipt target,CancellationToken ct=default)
    {
        if(!OperatingSystem.IsWindows()||goal.Mission is not null||goal.Id!=target.ObjectiveId||
            target.ToolName!="codex.mcp_tool"||target.SideEffect!=ContinualSideEffectClass.ExternalAction||
            !target.IsError||target.Result is null) return null;
        var transcript=await transcripts.LoadAsync(goal.ConversationId,ct).ConfigureAwait(false);
        // Take(2) is enough to tell zero, one or duplicate matches apart, and only exactly one
        // call and one result are accepted.
        var calls=transcript.Where(message=>message.Role==ChatRole.Assistant).SelectMany(message=>message.Parts)
            .OfType<ToolUsePart>().Where(part=>part.Id==target.ToolCallId).Take(2).ToArray();
        var results=transcript.Where(message=>message.Role==ChatRole.Tool).SelectMany(message=>message.Parts)
            .OfType<ToolResultPart>().Where(part=>part.ToolUseId==target.ToolCallId).Take(2).ToArray();
        if(calls.Length!=1||results.Length!=1||calls[0].Name!=target.ToolName||!results[0].IsError||
            results[0].Content!=target.Result) return null;
        var commandJson=calls[0].Input.ToJsonString();
        // When the receipt recorded its input, that input must be structurally equal to the
        // transcript's call input; when it recorded none, this comparison is skipped.
        if(target.InputJson is not null&&!JsonNode.DeepEquals(calls[0].Input,JsonNode.Parse(target.InputJson)))
            return null;
        var inspector=new OwnHostProcessCompletionInspector(catalog);
        // The oversized check runs first, and the denied check runs only when it returns null.
        return inspector.InspectLegacyOversizedLaunch(target,commandJson)??
            inspector.InspectLegacyDeniedLaunch(target,commandJson);
    }
}
