/*
 * Hosts one task's control endpoint on loopback. The constructor derives a fixed app name from the
 * binding. StartAsync serves and publishes the endpoint once. HandleAsync sends each JSON request
 * to the task according to its operation. DisposeAsync withdraws the published record and closes
 * the endpoint. The inline and debugger operations are routed only when the control object also
 * implements the matching interface, and hello tells the companion which of them are available.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.AppControl;
using SydeTor.Coding.Ide;

namespace SydeTor.Coding.TaskControl;

/// <summary>
/// Serves one task to editor companions on the loopback interface and publishes the endpoint (URL and
/// token) in the discovery folder under <c>task-&lt;id&gt;</c>. Requests are JSON objects whose
/// <c>operation</c> is <c>hello</c>, <c>command</c>, <c>selection.register</c>, <c>editorEdit.read</c>,
/// <c>inline</c> (when the task serves completions) or <c>debugger.report</c> (when it takes debugger state).
/// </summary>
public sealed class LocalTaskControlServer : IAsyncDisposable
{
    /// <summary>
    /// The upper bound Valid puts on a command's text; longer text makes the command malformed.
    /// </summary>
    private const int MaximumTextCharacters = 100_000;
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive matching) are shared by request parsing and
    /// by Ok, so replies use the same naming as requests.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ILocalTaskControl _control;
    private readonly LoopbackDiscoveryDirectory _discovery;
    private readonly ILogger _logger;
    private readonly string _app;
    private LoopbackJsonEndpoint? _endpoint;

    public LocalTaskControlServer(ILocalTaskControl control, string discoveryDirectory, ILogger logger)
    {
        _control = control;
        _discovery = new LoopbackDiscoveryDirectory(discoveryDirectory);
        _logger = logger;
        // SHA-256 of profile, task and binding ids joined by newlines, cut to 24 lowercase hex
        // characters, so the same binding always gets the same name. The separator keeps
        // ("a","bc") and ("ab","c") apart.
        _app = "task-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            control.Binding.ProfileId + "\n" + control.Binding.TaskId + "\n" + control.Binding.BindingId)))[..24].ToLowerInvariant();
    }

    /// <summary>The published record, once started.</summary>
    public AppControlEndpoint? Published { get; private set; }

    /// <summary>Whether a command is well formed: a known version, an operation id, a binding and bounded text.</summary>
    public static bool Valid(TaskControlCommand? command) =>
        command is { Version: 1 or 2, Binding: not null } &&
        command.OperationId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(command.Operation) && command.Operation.Length <= 64 &&
        command.Text is { Length: <= MaximumTextCharacters } &&
        (command.Operation != "editorEdit.request" || command.EditorContext is not null) &&
        (!command.Operation.StartsWith("route.", StringComparison.Ordinal) || command.Value is not null);

    /// <summary>Opens the endpoint and publishes it; a second start does nothing.</summary>
    public Task StartAsync()
    {
        // A started server keeps its first endpoint and record.
        if (_endpoint is not null) return Task.CompletedTask;
        // Serve yields the endpoint and its record together, or null, which is turned into an
        // exception. The record is built from the URL and token the discovery folder supplies,
        // plus this process's id.
        var served = _discovery.Serve(_app, "/task-control", HandleAsync, _logger, (url, token) => new AppControlEndpoint(_app,
            "Task " + _control.Binding.TaskId, url, token, Environment.ProcessId, _control.Binding.ProfileId,
            typeof(LocalTaskControlServer).Assembly.GetName().Version?.ToString(), DateTimeOffset.UtcNow))
            ?? throw new InvalidOperationException("The task endpoint could not be published.");
        (_endpoint, Published) = served;
        return Task.CompletedTask;
    }

    internal async Task<LoopbackJsonResult> HandleAsync(JsonObject input, CancellationToken ct)
    {
        try
        {
            // A missing or unknown operation falls through to the default 400.
            switch (input["operation"]?.GetValue<string>())
            {
                case "hello":
                    return Ok(new
                    {
                        binding = _control.Binding,
                        ownerKind = _control.OwnerKind,
                        title = await _control.ReadTitleAsync(ct).ConfigureAwait(false),
                        inline = _control is ILocalInlineCompletion,
                        debugger = _control is ILocalTaskDebugger,
                    });
                case "command":
                    var command = input["command"].Deserialize<TaskControlCommand>(Json);
                    // A command that fails to parse to an object fails Valid here, so the
                    // null-forgiving use below is covered.
                    if (!Valid(command)) return LoopbackJsonResult.Fail(400, "The command is not well formed.");
                    return Ok(new { receipt = await _control.ApplyAsync(command!, ct).ConfigureAwait(false) });
                case "selection.register":
                    var document = input["document"].Deserialize<IdeDocumentContext>(Json)
                        ?? throw new ArgumentException("A document selection is required.");
                    return Ok(new { selection = _control.EditorSelections.Register(document) });
                case "editorEdit.read":
                    var runId = input["runId"]?.GetValue<string>() ?? throw new ArgumentException("A run id is required.");
                    var selection = input["selection"].Deserialize<TaskEditorContextRef>(Json)
                        ?? throw new ArgumentException("A selection is required.");
                    return Ok(new { edit = await _control.ReadEditorEditAsync(runId, selection, ct).ConfigureAwait(false) });
                // The type test makes this case unreachable for a task without completions, which
                // then gets the unsupported-operation 400.
                case "inline" when _control is ILocalInlineCompletion inline:
                    var request = input["request"].Deserialize<InlineRequest>(Json)
                        ?? throw new ArgumentException("An inline request is required.");
                    return Ok(new
                    {
                        outcome = await inline.Completions.RunAsync(token => inline.GenerateAsync(request, token), ct)
                            .ConfigureAwait(false)
                    });
                case "debugger.report" when _control is ILocalTaskDebugger debugger:
                    var state = input["state"] as JsonObject ?? throw new ArgumentException("A debugger state object is required.");
                    // The session keeps a deep copy, detached from the request's node tree.
                    await debugger.Debugger.ReportAsync((JsonObject)state.DeepClone(), ct).ConfigureAwait(false);
                    return Ok(new { });
                default:
                    return LoopbackJsonResult.Fail(400, "The operation is not supported by this task.");
            }
        }
        catch (TaskControlConflictException exception)
        {
            // This handler must stay before the next one: the conflict type derives from
            // InvalidOperationException and would otherwise be reported as 400.
            return LoopbackJsonResult.Fail(409, exception.Message);
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidOperationException)
        {
            // Bad input and invalid-state errors become 400 with their message; any other
            // exception propagates to the endpoint.
            return LoopbackJsonResult.Fail(400, exception.Message);
        }
    }

    /// <summary>
    /// Every success body is a JSON object serialized with the shared web options.
    /// </summary>
    private static LoopbackJsonResult Ok(object value) =>
        LoopbackJsonResult.Ok(JsonSerializer.SerializeToNode(value, Json)!.AsObject());

    /// <summary>Withdraws the record and closes the endpoint.</summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange lets only one disposal proceed. A server that was never started, or was
        // already disposed, returns here.
        var endpoint = Interlocked.Exchange(ref _endpoint, null);
        if (endpoint is null) return;
        // The record is withdrawn first, keyed by app name and this process id, and then the
        // endpoint is closed.
        _discovery.Withdraw(_app, Environment.ProcessId);
        await endpoint.DisposeAsync().ConfigureAwait(false);
    }
}
