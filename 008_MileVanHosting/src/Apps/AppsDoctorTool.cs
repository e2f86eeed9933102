using System.Text.Json.Nodes;

namespace MileVan.Hosting.Apps;

/// <summary>
/// Input for <c>apps.list</c> (read).
/// </summary>
public sealed record AppsListInput;

/// <summary>
/// Input for <c>apps.connect</c> (effectful).
/// </summary>
/// <param name="Target">An app name or a stdio MCP spec
/// (<c>mcp:stdio:name:cmd arg…</c>).</param>
/// <param name="Name">Optional instance alias.</param>
/// <param name="TokenSecret">Optional secret name for the app's token.</param>
/// <param name="Scope">Optional free-form scope summary.</param>
public sealed record AppsConnectInput(
    string Target,
    string? Name = null,
    string? TokenSecret = null,
    string? Scope = null);

/// <summary>
/// Input for <c>apps.find</c> (read).
/// </summary>
public sealed record AppsFindInput(string App, string? Query = null, int Skip = 0);

/// <summary>
/// Input for <c>apps.call</c> (effectful).
/// </summary>
public sealed record AppsCallInput(string App, string Tool, JsonObject Input, string Request, string? OperationId = null);

/// <summary>
/// Input for <c>apps.idempotency.operationId</c> (pure).
/// </summary>
public sealed record AppsOperationIdInput(string Deliverable, string App, string Effect);

/// <summary>
/// Input for <c>apps.doctor.ask</c> (read; model-backed).
/// </summary>
public sealed record AppsAskInput(string App, string Request, string? ConversationId = null);
