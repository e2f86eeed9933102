using Microsoft.Extensions.Options;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Permissions;

namespace SydeTor.Coding.Native;

/// <summary>
/// The coding host behind the tool bridge: a conversation is served while its turn is active, with
/// the tools its profile resolves and the turn admits, and every call passes the turn's permission
/// policy. Calls that need the person's approval are refused, since the bridge cannot ask.
/// </summary>
public sealed class CodingHostToolBridgeHost(
    ActiveCodingWorkspaces workspaces,
    IProfileResolver profiles,
    IOptions<CodingOptions> options,
    ICurrentTurnContextAccessor turns,
    ActiveCodingPermissions? permissions = null) : IHostToolBridgeHost
{
    public HostToolProfile? Admit(string conversationId) =>
        workspaces.Get(conversationId) is null ? null
        : workspaces.IsPlanTurn(conversationId) ? HostToolProfile.Plan
        : HostToolProfile.Full;

    public async Task<IReadOnlyList<ToolDescriptor>> ToolsAsync(string conversationId, CancellationToken ct)
    {
        var resolved = await profiles.ResolveAsync(conversationId, null, ct).ConfigureAwait(false);
        return resolved.Tools.Where(t => workspaces.AdmitsTool(conversationId, t.ToolId)).ToList();
    }

    /// <summary>Runs the call as part of the conversation's turn: the tools see its context until disposed.</summary>
    public IDisposable BeginCall(string conversationId)
    {
        var previous = turns.Current;
        var (goalId, leaseToken) = workspaces.Goal(conversationId);
        turns.Current = new CurrentTurnContext
        {
            ConversationId = conversationId,
            WorkspaceRoot = workspaces.Get(conversationId)?.FullRoot,
            IsUnattended = workspaces.IsUnattendedTurn(conversationId),
            GoalMessageGoalId = goalId,
            GoalMessageLeaseToken = leaseToken,
        };
        return new Restore(turns, previous);
    }

    public Task<HostToolDecision> InspectAsync(ToolInvocationRequest request, CancellationToken ct)
    {
        var id = request.ConversationId;
        var policy = permissions?.Get(id) ?? CodingPermissionPolicy.From(CodingPermissionMode.Default, options.Value.Permissions);
        var decision = policy.Decide(request.ToolId, request.SideEffect);

        if (decision.Verdict == CodingPermissionVerdict.Deny)
            return Decide(false, false, decision.Reason);
        if (!workspaces.AdmitsTool(id, request.ToolId))
            return Decide(false, false, $"{request.ToolId} is not admitted in this turn.");

        var readOnly = request.SideEffect is ToolSideEffect.None or ToolSideEffect.ReadOnly or ToolSideEffect.Read;
        if (!readOnly && workspaces.IsPlanTurn(id))
            return Decide(false, false, "This is a planning turn; nothing may be changed.");

        return Decide(true, decision.Verdict == CodingPermissionVerdict.Ask, decision.Reason);
    }

    private static Task<HostToolDecision> Decide(bool allowed, bool approval, string? reason) =>
        Task.FromResult(new HostToolDecision(allowed, approval, reason));

    private sealed class Restore(ICurrentTurnContextAccessor turns, CurrentTurnContext? previous) : IDisposable
    {
        public void Dispose() => turns.Current = previous;
    }
}
