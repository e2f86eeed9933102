/*
 * Exposes a connected-apps service to the agent as five catalog tools and registers them when the
 * host starts. Each small record is the input shape for one tool. Create builds a descriptor per
 * tool and binds its execute delegate to one shared ConnectedApps instance, forwarding the
 * record's fields. ConnectedAppsToolRegistration is a hosted service that adds those descriptors
 * to the capability catalog in StartAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;

namespace MileVan.Hosting.Apps;

/// <summary>
/// The empty record gives apps.list an input type even though its execute delegate ignores the
/// input.
/// </summary>
public sealed record AppsListInput();
public sealed record AppsConnectInput(string Target, string? Name = null, string? TokenSecret = null, string? Scope = null);
/// <summary>
/// Query and Skip keep their defaults of null and 0 when the caller leaves them out, and are
/// forwarded unchanged to FindToolsAsync.
/// </summary>
public sealed record AppsFindInput(string App, string? Query = null, int Skip = 0);
/// <summary>
/// Input is declared non-null, but the apps.call_tool delegate still replaces a null Input with an
/// empty JsonObject before calling the app.
/// </summary>
public sealed record AppsCallInput(string App, string Tool, JsonObject Input, string Request, string? OperationId = null);
public sealed record AppsAskInput(string App, string Request, string? ConversationId = null);

public static class ConnectedAppsTools
{
    /// <summary>
    /// Raw string literal, so the leading indentation shared with the closing quotes is stripped
    /// and the text is one paragraph of instructions to the agent.
    /// </summary>
    public const string Guidance = """
        Operating the person's apps: when a request is about Lanverel (email, inbox, rules, appearance, agents, model choice, "why did Lanverel do X") or their CRM (contacts, companies, deals, tasks, tickets, settings), do it in the app itself, not by editing source code or driving its window: apps.list shows what is running or connected; apps.connect connects an app by name ("lanverel") or a server URL (a CRM's https://host/mcp; the person approves in their browser); apps.find_tools finds what the app can do; apps.call_tool runs one tool with the person's request; apps.ask asks the app's own assistant, which is best for why-questions about what the app did. Read the source only when the person asks how the app is built.
        """;

    /// <summary>
    /// Each call returns a new list of five descriptors that all share the given apps instance.
    /// Only apps.list shapes its own output. The other four return the string from the
    /// ConnectedApps method unchanged.
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> Create(ConnectedApps apps) =>
    [
        ToolDescriptor.Create<AppsListInput, string>(
            id: "apps.list",
            protocolBoundary: "apps",
            description: "List the person's apps Lanverel Code can operate: apps running on this computer (Lanverel) and servers connected by URL (a CRM).",
            costClass: ToolCostClass.Lookup,
            sideEffect: ToolSideEffect.Read,
            executeAsync: async (_, ct) => JsonSerializer.Serialize(new { apps = await apps.ListAsync(ct) }),
            discoveryTags: ["apps", "lanverel", "crm", "connected", "list"]),
        ToolDescriptor.Create<AppsConnectInput, string>(
            id: "apps.connect",
            protocolBoundary: "apps",
            description: """
                Connect an app so Lanverel Code can operate it: target is an app name running on this computer ("lanverel") or a server's MCP URL ("https://crm.example.com/mcp"). A URL opens the person's browser to approve; tokenSecret instead names a stored API key.
                """,
            costClass: ToolCostClass.LongRunning,
            sideEffect: ToolSideEffect.LocalWrite,
            executeAsync: (input, ct) => apps.ConnectAsync(input.Target, input.Name, input.TokenSecret, input.Scope, ct),
            discoveryTags: ["connect", "lanverel", "crm", "app", "sign in"],
            dataAccess: ToolDataAccessClass.External),
        ToolDescriptor.Create<AppsFindInput, string>(
            id: "apps.find_tools",
            protocolBoundary: "apps",
            description: "Find what a connected app can do, in plain words (\"create contact\", \"dark mode\", \"inbox rule\"). Returns tool ids, whether each changes data, and the input schema.",
            costClass: ToolCostClass.LongRunning,
            sideEffect: ToolSideEffect.Read,
            executeAsync: (input, ct) => apps.FindToolsAsync(input.App, input.Query, input.Skip, ct),
            discoveryTags: ["find", "tools", "lanverel", "crm"],
            dataAccess: ToolDataAccessClass.External),
        ToolDescriptor.Create<AppsCallInput, string>(
            id: "apps.call_tool",
            protocolBoundary: "apps",
            description: "Run one of a connected app's tools for the person, through that app's own checks and activity log. Pass the exact tool id from apps.find_tools, an input matching its schema, and the person's request in their words.",
            costClass: ToolCostClass.Quota,
            sideEffect: ToolSideEffect.Mixed,
            executeAsync: (input, ct) => apps.CallToolAsync(input.App, input.Tool, input.Input ?? new JsonObject(), input.Request, input.OperationId, ct),
            discoveryTags: ["call", "run", "lanverel", "crm", "create", "update"],
            dataAccess: ToolDataAccessClass.External),
        ToolDescriptor.Create<AppsAskInput, string>(
            id: "apps.ask",
            protocolBoundary: "apps",
            description: "Ask a connected app's own assistant (Lanverel, the CRM) in plain words. Best for \"why did it do X\", what its records show, or multi-step work it knows how to do.",
            costClass: ToolCostClass.Model,
            sideEffect: ToolSideEffect.Mixed,
            executeAsync: (input, ct) => apps.AskAsync(input.App, input.Request, input.ConversationId, ct),
            discoveryTags: ["ask", "why", "explain", "lanverel", "crm", "assistant"],
            dataAccess: ToolDataAccessClass.External),
    ];
}

/// <summary>Registers the connected-app tools into the agent catalog at startup.</summary>
public sealed class ConnectedAppsToolRegistration(ICapabilityCatalog catalog, ConnectedApps apps) : IHostedService
{
    /// <summary>
    /// Registration runs synchronously, so the tools are in the catalog by the time StartAsync
    /// returns its completed task.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var tool in ConnectedAppsTools.Create(apps))
            catalog.Register(tool);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is removed from the catalog on stop; the registered tools stay there.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
