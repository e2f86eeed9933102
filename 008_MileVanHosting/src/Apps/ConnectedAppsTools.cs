/*
 * Builds the agent tools that list, connect, search, call and query the person's connected apps,
 * and registers them in the capability catalog when the host starts. Every tool except
 * apps.operation_id forwards its typed input to one method on a single shared ConnectedApps
 * instance. apps.operation_id instead computes an id locally through DeliverableHandback.
 * ConnectedAppsToolRegistration builds the list once in StartAsync and registers each descriptor,
 * while Guidance is model-facing text that chains the tools: find_tools before call_tool or
 * read_tool, and operation_id before a hand-back call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;

namespace MileVan.Hosting.Apps;

/// <summary>
/// Holds no state, and each call to Create returns a new list of new descriptors bound to the
/// ConnectedApps it was given.
/// </summary>
public static class ConnectedAppsTools
{
    /// <summary>
    /// The tool ids named here must match the ids registered in Create. schedules.create and
    /// user.ask are named too, but this class does not create them.
    /// </summary>
    public const string Guidance =
        "Operating the person's apps: when a request is about Lanverel (email, inbox, rules, appearance, agents, " +
        "model choice, \"why did Lanverel do X\") or their CRM (contacts, companies, deals, tasks, tickets, " +
        "settings), do it in the app itself, not by editing source code or driving its window: apps.list shows " +
        "what is running or connected; apps.connect connects a running app or saved server by name (\"lanverel\") " +
        "or a server URL (a CRM's https://host/mcp; the person approves in their browser); apps.find_tools finds " +
        "what the app can do; use apps.read_tool for tools declared readOnly (safe to retry a failed lookup), " +
        "apps.call_tool for actions; apps.ask asks the app's own assistant, which is best for why-questions " +
        "about what the app did. Read the source only when the person asks how the app is built.\n" +
        "Summarize a finished deliverable (a file, document, change or report the person asked for): what changed " +
        "and where (paths, PR link). Hand it back into the person's apps only when they asked for it (for example " +
        "\"send it to Lanverel\", \"hand it to the CRM\", \"track this in Lanverel\"), and only to apps that " +
        "apps.list shows connected; never unprompted. When asked, call the matching tool once and pass " +
        "operation_id from apps.operation_id (deliverable, app, effect): in Lanverel, tasks.create titled " +
        "\"Review: <deliverable>\"; and only when the person named a client or case, a CRM note: find the exact " +
        "tool ids with apps.find_tools (for example assistant.preview_crm_mutation, then " +
        "assistant.apply_crm_mutation with the plan it returns). Never call a tool that prepares or performs a " +
        "send (email, message, invoice, payment) from a hand-back. If a call's result is uncertain, retry with " +
        "the same operation id, never a new one, so nothing is duplicated.\n" +
        "When asked to automate a business process: express it as a schedule (schedules.create) plus prepare-only " +
        "connected-app calls. State the inferred plan before saving it. Use user.ask once, for what cannot be " +
        "inferred; never ask for Review versus Autonomous, sender accounts or recipients, which are set in the app.";

    /// <summary>
    /// Each descriptor gets an id, the group "apps", a description the model reads, a cost class, a
    /// side-effect class, a handler and search tags. Every descriptor except apps.list and
    /// apps.operation_id also passes two nulls and ToolDataAccessClass.ExternalService by position.
    /// Cost runs Free for list, Simple for connect, find_tools and operation_id, Premium for
    /// call_tool and read_tool, and Delegated for ask. A missing Input becomes an empty JsonObject
    /// before call_tool and read_tool run. apps.ask is marked ExternalWrite, so it is classed like
    /// call_tool rather than like the read-only lookups.
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> Create(ConnectedApps apps) =>
    [
        ToolDescriptor.Create<AppsListInput, string>(
            "apps.list",
            "apps",
            "List the person's apps Lanverel Code can operate: apps running on this computer (Lanverel) and " +
            "servers connected by URL (a CRM).",
            ToolCostClass.Free,
            ToolSideEffect.ReadOnly,
            async (_, ct) => JsonSerializer.Serialize(new { apps = await apps.ListAsync(ct) }),
            tags: ["apps", "lanverel", "crm", "connected", "list"]),
        ToolDescriptor.Create<AppsConnectInput, string>(
            "apps.connect",
            "apps",
            "Connect an app so Lanverel Code can operate it: target is a running app or saved server name " +
            "(\"lanverel\") or a server's MCP URL (\"https://crm.example.com/mcp\"). A URL opens the person's " +
            "browser to approve; tokenSecret instead names a stored API key.",
            ToolCostClass.Simple,
            ToolSideEffect.LocalWrite,
            (input, ct) => apps.ConnectAsync(input.Target, input.Name, input.TokenSecret, input.Scope, ct),
            tags: ["connect", "lanverel", "crm", "app", "sign in"],
            null,
            null,
            ToolDataAccessClass.ExternalService),
        ToolDescriptor.Create<AppsFindInput, string>(
            "apps.find_tools",
            "apps",
            "Find what a connected app can do, in plain words (\"create contact\", \"dark mode\", \"inbox rule\"). " +
            "Returns tool ids, whether each changes data, and the input schema.",
            ToolCostClass.Simple,
            ToolSideEffect.ReadOnly,
            (input, ct) => apps.FindToolsAsync(input.App, input.Query, input.Skip, ct),
            tags: ["find", "tools", "lanverel", "crm"],
            null,
            null,
            ToolDataAccessClass.ExternalService),
        ToolDescriptor.Create<AppsCallInput, string>(
            "apps.call_tool",
            "apps",
            "Run one of a connected app's tools for the person, through that app's own checks and activity log. " +
            "Pass the exact tool id from apps.find_tools, an input matching its schema, and the person's " +
            "request in their words. A send or delete may answer with state ApprovalPending, " +
            "an interactionId and an operationId instead of running: the person approves it in that app. " +
            "Record it as a pending result, say so in your report, and retry later " +
            "passing that operationId as operation_id (never another transport): while " +
            "pending the retry answers ApprovalPending again, once approved it performs the action exactly " +
            "once, and a declined one is final.",
            ToolCostClass.Premium,
            ToolSideEffect.ExternalWrite,
            (input, ct) => apps.CallToolAsync(
                input.App, input.Tool, input.Input ?? new JsonObject(),
                input.Request, input.OperationId, ct),
            tags: ["call", "run", "lanverel", "crm", "create", "update"],
            null,
            null,
            ToolDataAccessClass.ExternalService),
        ToolDescriptor.Create<AppsCallInput, string>(
            "apps.read_tool",
            "apps",
            "Run a read-only tool from apps.find_tools. Checks the app's current read-only contract before " +
            "calling it. Use this for lookups so a lost connection cannot be mistaken for an uncertain send. " +
            "Refuses actions, assistants with write access, and tools without an explicit read-only contract.",
            ToolCostClass.Premium,
            ToolSideEffect.ReadOnly,
            (input, ct) => apps.ReadToolAsync(
                input.App, input.Tool, input.Input ?? new JsonObject(), input.Request, ct),
            tags: ["read", "lookup", "apps", "crm"],
            null,
            null,
            ToolDataAccessClass.ExternalService),
        ToolDescriptor.Create<AppsOperationIdInput, string>(
            "apps.operation_id",
            "apps",
            "Get the stable operation_id for one effect of a finished deliverable in one app (for example " +
            "deliverable \"landing page\", app \"lanverel\", effect \"task\"). Pass it as operation_id to " +
            "apps.call_tool; the same inputs always return the same id, so a retry never duplicates a task or note.",
            ToolCostClass.Simple,
            ToolSideEffect.ReadOnly,
            (input, _) => Task.FromResult(
                DeliverableHandback.OperationId(input.Deliverable, input.App, input.Effect).ToString()),
            tags: ["operation", "id", "idempotent", "deliverable", "hand-back", "retry"]),
        ToolDescriptor.Create<AppsAskInput, string>(
            "apps.ask",
            "apps",
            "Ask a connected app's own assistant (Lanverel, the CRM) in plain words. Best for \"why did it do " +
            "X\", what its records show, or multi-step work it knows how to do.",
            ToolCostClass.Delegated,
            ToolSideEffect.ExternalWrite,
            (input, ct) => apps.AskAsync(input.App, input.Request, input.ConversationId, ct),
            tags: ["ask", "why", "explain", "lanverel", "crm", "assistant"],
            null,
            null,
            ToolDataAccessClass.ExternalService),
    ];
}

/// <summary>
/// Registration runs through IHostedService.StartAsync, so the tools exist in the catalog only
/// after the host has started this service.
/// </summary>
public sealed class ConnectedAppsToolRegistration : IHostedService, IRuntimeCapabilityRegistration
{
    /// <summary>
    /// The catalog receives every descriptor, and it is never cleared here.
    /// </summary>
    private readonly ICapabilityCatalog _catalog;
    /// <summary>
    /// Every handler in Create captures this one instance, so all the tools act through the same
    /// object.
    /// </summary>
    private readonly ConnectedApps _apps;

    public ConnectedAppsToolRegistration(ICapabilityCatalog catalog, ConnectedApps apps)
    {
        _catalog = catalog;
        _apps = apps;
    }

    /// <summary>
    /// Registration is synchronous and ignores the cancellation token. If Register throws partway,
    /// the exception leaves StartAsync, and descriptors registered before it stay in the catalog.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var descriptor in ConnectedAppsTools.Create(_apps))
            _catalog.Register(descriptor);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is unregistered on stop, so the tools stay in the catalog after the host stops.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
