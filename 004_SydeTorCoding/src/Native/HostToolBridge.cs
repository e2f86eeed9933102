using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Agents;
using ChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;
using ImagePart = SydeTor.Abstractions.LlmRouting.ImagePart;
using IToolResultImages = SydeTor.Abstractions.LlmRouting.IToolResultImages;
using ToolInvocationRequest = SydeTor.Agent.Runtime.ToolInvocationRequest;

namespace SydeTor.Coding.Native;

/// <summary>
/// Requests and responses exchanged by the two ends of the per-conversation host-tool channel: the
/// host process serving it, and the tools proxy relaying it.
/// </summary>
internal static class HostToolBridgeWire
{
    /// <summary>Prefix of the pipe names a bridge is served on.</summary>
    public const string EndpointPrefix = "milevan-tools-";

    // Size ceilings for one request frame and one response frame.
    public const int MaxRequestBytes = 1 << 20;
    /// <summary>
    /// Request frames are capped at 1 MiB and response frames at 32 MiB. A frame over the limit
    /// ends that connection.
    /// </summary>
    public const int MaxResponseBytes = 32 << 20;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Both ends must use these
    /// same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
    };
    // Platform transport, framing, and connection cleanup live in LocalPipeEndpoint.

    /// <summary>One request on the channel. <c>Operation</c> is <c>list</c> or <c>call</c>.</summary>
    public sealed record Request(
        string Operation,
        string ConversationId,
        string? Tool = null,
        JsonElement? Input = null);

    /// <summary>The answer to one <see cref="Request"/>: rejections carry only <c>Error</c>.</summary>
    public sealed record Response(
        bool Ok,
        string? Error,
        IReadOnlyList<HostToolManifest>? Tools = null,
        HostToolResult? Result = null);
}

/// <summary>
/// The host end of the per-conversation tool channel: a current-user named pipe that relays the
/// proxy's tool list and calls into the host's own profiled catalog. Availability is checked per
/// request through <see cref="IHostToolBridgeHost.Admit"/> and <see cref="IHostToolBridgeHost.BeginCall"/>.
/// </summary>
public sealed class HostToolBridgeBroker : IAsyncDisposable, IDisposable
{
    /// <summary>Reserved environment variable naming one run's broker endpoint for the proxy.</summary>
    public const string PipeEnvironmentVariable = "MILEVAN_HOST_TOOLS_PIPE";

    private readonly IHostToolBridgeHost _host;
    private readonly TimeSpan _requestTimeout;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    // Tool JSON mirrors the catalog's invocation surface.
    private static readonly JsonSerializerOptions ToolJson = ToolUseAgentEngine.CreateToolJsonOptions();

    private readonly CancellationTokenSource _lifetime = new();

    // Every connection is served on its own task, so a long call does not hold up the others.
    // The semaphore caps the number of connections served at once.
    private readonly SemaphoreSlim _slots = new(16, 16);
    private readonly ConcurrentDictionary<long, Task> _clients = new();
    private readonly object _gate = new();
    private Task? _listener;
    private long _nextClient;
    private bool _disposed;

    private readonly string _endpoint;
    private readonly string? _privateDirectory;

    /// <summary>
    /// Creates a broker that reaches tools through <paramref name="host"/> and serves each call for at
    /// most <paramref name="requestTimeout"/> (thirty minutes by default).
    /// </summary>
    public HostToolBridgeBroker(IHostToolBridgeHost host, TimeSpan? requestTimeout = null,
        Microsoft.Extensions.Logging.ILogger<HostToolBridgeBroker>? logger = null)
    {
        _host = host;
        // One timeout covers the whole connection: reading the request, running the call and
        // writing the reply.
        _requestTimeout = requestTimeout ?? TimeSpan.FromMinutes(30);
        _logger = (Microsoft.Extensions.Logging.ILogger?)logger ?? NullLogger.Instance;
        (_endpoint, _privateDirectory) = LocalPipeEndpoint.Create(HostToolBridgeWire.EndpointPrefix);
    }

    /// <summary>
    /// The endpoint proxies connect to; the listener starts on first use.
    /// </summary>
    public string GetEndpoint()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The listener is started once. Later calls return the same endpoint.
            _listener ??= Task.Run(ListenAsync);
            return _endpoint;
        }
    }

    /// <summary>The manifests advertised for <paramref name="conversationId"/>'s current profile, or <c>null</c> when it has no turn.</summary>
    public async Task<IReadOnlyList<HostToolManifest>?> ListAsync(string conversationId,
        CancellationToken ct)
    {
        using var bridged = HostToolBridgeScope.Enter();
        // Malformed ids are rejected before the host is consulted. `null` means the conversation
        // is not mid-turn.
        if (!AgentIds.IsValid(conversationId)
            || _host.Admit(conversationId) is not { } profile)
        {
            return null;
        }

        var tools = await _host.ToolsAsync(conversationId, ct).ConfigureAwait(false);
        return [.. HostToolBridgeCatalog.Select(tools, profile).Select(t => HostToolBridgeCatalog.Manifest(t.Key, t.Value))];
    }

    /// <summary>Executes one tool call: guard, invoke, and render the result together with any image parts.</summary>
    public async Task<HostToolResult> CallAsync(string conversationId, string name, JsonElement? arguments,
        CancellationToken ct)
    {
        using var bridged = HostToolBridgeScope.Enter();
        if (!AgentIds.IsValid(conversationId)
            || _host.Admit(conversationId) is not { } profile)
        {
            return Error("Lanverel Code tools are available only while this Lanverel Code conversation is running a turn.");
        }

        var tools = await _host.ToolsAsync(conversationId, ct).ConfigureAwait(false);
        if (!HostToolBridgeCatalog.Select(tools, profile).TryGetValue(name, out var tool))
        {
            // In plan mode, a name filtered out by the profile is reported as unavailable rather
            // than unknown.
            return Error(profile == HostToolProfile.Plan
                ? $"{name} is not available in plan mode."
                : $"Unknown Lanverel Code tool {name}.");
        }

        object input;
        try
        {
            // A missing, null or non-object argument value is deserialized as an empty object.
            // Required-field checks are left to the input type.
            var json = arguments is { ValueKind: JsonValueKind.Object }
                ? arguments.Value.GetRawText()
                : "{}";
            input = JsonSerializer.Deserialize(json, tool.InputType, ToolJson)
                ?? throw new JsonException("missing input");
        }
        catch (JsonException x)
        {
            return Error($"Invalid input for {name}: {x.Message}");
        }

        // Held across the guard and the invocation.
        using var scope = _host.BeginCall(conversationId);
        var decision = await _host.InspectAsync(new ToolInvocationRequest(
            tool.ToolId, tool.EffectiveSideEffect(input), input, conversationId), ct).ConfigureAwait(false);
        if (!decision.Allowed)
        {
            return Error(decision.BlockReason ?? "Lanverel Code refused this call.");
        }
        // Approval cannot be collected over this channel. A call that needs it is refused and the
        // person is asked to run it themselves.
        if (decision.RequiresApproval)
        {
            return Error((decision.BlockReason ?? "This call needs the person's approval.") +
                " Ask the person to run it themselves.");
        }

        object? output;
        try
        {
            output = await tool.Invoke(input, ct).ConfigureAwait(false);
        }
        catch (ToolCallNotDispatchedException x)
        {
            return Error(x.Message);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            _logger.LogWarning("Bridged tool {Tool} threw ({Error}).", tool.ToolId, x.GetType().Name);
            return Error($"{x.GetType().Name}: {x.Message}");
        }

        // Images come from the unwrapped result when it carries them; the text is the result as
        // returned, or its JSON.
        var unwrapped = ToolResultAnnotations.Unwrap(output);
        // Images and text are both taken from the unwrapped value.
        var images = unwrapped is IToolResultImages withImages
            ? [.. withImages.Images.Select(i => new HostToolImage(i.Base64Data, i.MediaType))]
            : new List<HostToolImage>();
        // A string result is passed through verbatim rather than as a quoted JSON string.
        var text = unwrapped is null ? "null"
            : unwrapped is string s ? s
            : JsonSerializer.Serialize(unwrapped, unwrapped.GetType(), ToolJson);
        // An annotated result's notes follow its text, one a line.
        if (output is ToolResultAnnotations.Annotated { Notes.Count: > 0 } annotated)
            text += "\n" + string.Join("\n", annotated.Notes);
        return new HostToolResult(text, images, IsFailure(unwrapped));
    }

    /// <summary>
    /// Some tools report a failed effect as a <c>false</c> flag inside an otherwise successful
    /// result object rather than by throwing. The shape is matched by property name because those
    /// tool contracts share no interface; a miss leaves the result flagged as a success.
    /// </summary>
    private static bool IsFailure(object? value)
    {
        if (value is null or string)
        {
            return false;
        }

        var type = value.GetType();
        // If any of these properties reads as false, the result counts as a failure. A property
        // that is absent, non-public or not a bool is ignored.
        foreach (var name in new[] { "Success", "Succeeded", "Ok" })
        {
            if (type.GetProperty(name)?.GetValue(value) is bool ok && !ok)
            {
                return true;
            }
        }
        return false;
    }

    private static HostToolResult Error(string message) => new(message, Array.Empty<HostToolImage>(), true);

    private async Task<HostToolBridgeWire.Response> HandleAsync(HostToolBridgeWire.Request request,
        CancellationToken ct)
    {
        switch (request.Operation)
        {
            case "list":
                if (await ListAsync(request.ConversationId, ct).ConfigureAwait(false) is not { } tools)
                {
                    return new HostToolBridgeWire.Response(false,
                        "Lanverel Code tools are available only while this Lanverel Code conversation is running a turn.");
                }
                return new HostToolBridgeWire.Response(true, null, tools);

            // A call with a missing or blank tool name falls through to the default rejection.
            case "call" when !string.IsNullOrWhiteSpace(request.Tool):
                var result = await CallAsync(request.ConversationId, request.Tool, request.Input, ct)
                    .ConfigureAwait(false);
                // A rejected or failed call still goes out with Ok = true. The failure travels in
                // the result's error flag, and the proxy throws only when Ok is false.
                return new HostToolBridgeWire.Response(true, null, Result: result);

            default:
                return new HostToolBridgeWire.Response(false, "Unknown bridge operation.");
        }
    }

    private async Task ListenAsync()
    {
        var failures = 0;

        // Each pass takes one connection slot before creating a pipe instance, so at most 16
        // connections are served at once.
        while (!_lifetime.IsCancellationRequested)
        {
            try
            {
                await _slots.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }

            NamedPipeServerStream? pipe = null;
            try
            {
                // CurrentUserOnly restricts connections to processes running as the same user as
                // the host.
                pipe = new NamedPipeServerStream(_endpoint,
                    PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(_lifetime.Token).ConfigureAwait(false);

                // Hand ownership of the connected stream to ServeAsync before anything else can
                // throw. The catch below disposes `pipe` only while it still points at an
                // unaccepted stream.
                var accepted = pipe;
                pipe = null;
                failures = 0;
                var id = Interlocked.Increment(ref _nextClient);
                var serving = ServeAsync(accepted);

                // The task is stored before the removal continuation is attached, so a connection
                // that finishes at once is still removed after it was added. DisposeAsync can
                // therefore wait on every connection still being served.
                _clients[id] = serving;

                _ = serving.ContinueWith(
                    _ => _clients.TryRemove(id, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (Exception x)
            {
                // A broken listener would strand every later tool call, so it keeps accepting with a
                // gentle backoff until the broker is disposed.
                pipe?.Dispose();

                // The slot taken at the top of the loop belongs to no ServeAsync here, so it is
                // handed back. Otherwise each failed accept would permanently lower the
                // 16-connection cap.
                try
                {
                    _slots.Release();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                if (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                failures++;
                _logger.LogWarning("Host tool bridge accept failed ({Error}); still listening.", x.GetType().Name);
                try
                {
                    // The delay grows by 50 ms per consecutive failure and is capped at 2 s. For
                    // example, the third failure waits 150 ms and the fortieth or any later one
                    // waits 2000 ms. A successful accept resets the count to zero.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(2000, 50 * failures)), _lifetime.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        using (var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
        {
            // When the timeout fires, the linked token cancels the read, the call and the write
            // alike.
            request.CancelAfter(_requestTimeout);
            Task? disconnect = null;
            try
            {
                var bytes = await LocalPipeEndpoint.ReadFrameAsync(pipe, HostToolBridgeWire.MaxRequestBytes, request.Token)
                    .ConfigureAwait(false);

                // The watcher starts only after the whole request frame has been read, so its
                // one-byte read cannot consume request bytes. Any further byte, end of stream or
                // pipe error cancels the request token. A client that hangs up mid-call therefore
                // cancels the tool call.
                disconnect = WatchDisconnectAsync(pipe, request);
                HostToolBridgeWire.Response response;
                try
                {
                    var req = JsonSerializer.Deserialize<HostToolBridgeWire.Request>(bytes, HostToolBridgeWire.Json)
                        ?? throw new JsonException("missing request");
                    response = await HandleAsync(req, request.Token).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    response = new HostToolBridgeWire.Response(false, "Invalid bridge request.");
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    // Unexpected failures are returned as a failed tool result, not a rejection.
                    // The proxy then hands the caller a result instead of throwing.
                    _logger.LogWarning("Host tool bridge call failed ({Error}).", x.GetType().Name);
                    response = new HostToolBridgeWire.Response(true, null,
                        Result: Error($"The Lanverel Code tool could not finish ({x.GetType().Name}). Check its state before retrying."));
                }

                await LocalPipeEndpoint.WriteFrameAsync(pipe,
                    JsonSerializer.SerializeToUtf8Bytes(response, HostToolBridgeWire.Json),
                    HostToolBridgeWire.MaxResponseBytes,
                    request.Token).ConfigureAwait(false);
            }
            catch (Exception x) when (x is OperationCanceledException or IOException
                or InvalidDataException)
            {
                // A dropped frame, a client that vanished mid-write, or one over the size limit:
                // that connection is finished, the listener is untouched.
            }
            finally
            {
                // Cancelling first ends the watcher's pending read, so awaiting it below cannot
                // hang.
                request.Cancel();
                if (disconnect is not null)
                {
                    try
                    {
                        await disconnect.ConfigureAwait(false);
                    }
                    catch (IOException)
                    {
                        // The watcher owned the read while the pipe disposed.
                    }
                }
                // Each accepted connection releases exactly one slot here, matching the WaitAsync
                // in ListenAsync.
                _slots.Release();
            }
        }
    }

    /// <summary>
    /// Cancellation and disposal end the watcher quietly. They mean the request already finished.
    /// </summary>
    private static async Task WatchDisconnectAsync(Stream pipe, CancellationTokenSource request)
    {
        try
        {
            _ = await pipe.ReadAsync(new byte[1], request.Token).ConfigureAwait(false);
            request.Cancel();
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
            request.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // The cancel happens under the same lock as GetEndpoint. After this point no listener
            // can be started, and a later GetEndpoint throws.
            _lifetime.Cancel();
        }

        if (_listener is not null)
        {
            await _listener.ConfigureAwait(false);
        }

        // The connections end through their request tokens, which are linked to `_lifetime`, so
        // this wait finishes once they unwind.
        await Task.WhenAll(_clients.Values).ConfigureAwait(false);

        _lifetime.Dispose();
        if (_privateDirectory is not null)
        {
            try
            {
                Directory.Delete(_privateDirectory, true);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                // Best-effort cleanup.
            }
        }
    }

    /// <inheritdoc />
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>
/// The proxy-side client of <see cref="HostToolBridgeBroker"/>: passes one relayed request to the
/// host and the reply back. Each call opens its own connection, because the host answers one
/// request per connection.
/// </summary>
public sealed class HostToolBridgeProxy
{
    private string myEndpoint;

    /// <summary>Creates a client for <paramref name="endpoint"/> bound to one conversation.</summary>
    public HostToolBridgeProxy(string endpoint, string conversationId)
    {
        myEndpoint = endpoint;

        ConversationId = conversationId;
    }

    /// <summary>The conversation this proxy serves — a constant for the life of the process.</summary>
    public string ConversationId { get; }

    /// <summary>
    /// Reads the broker's endpoint and the running conversation from the environment; <c>null</c>
    /// when either is missing or invalid.
    /// </summary>
    public static HostToolBridgeProxy? FromEnvironment()
    {
        // Both variables must be present and valid. Otherwise the process runs without host tools.
        var endpoint = Environment.GetEnvironmentVariable(HostToolBridgeBroker.PipeEnvironmentVariable);
        if (string.IsNullOrEmpty(endpoint)
            || !LocalPipeEndpoint.IsValid(endpoint, HostToolBridgeWire.EndpointPrefix)
            || Environment.GetEnvironmentVariable("MILEVAN_CONVERSATION_ID") is not { } conversationId
            || !AgentIds.IsValid(conversationId))
        {
            return null;
        }
        return new HostToolBridgeProxy(endpoint, conversationId);
    }

    /// <summary>The tools available for the linked conversation right now; empty when none are returned.</summary>
    public async Task<IReadOnlyList<HostToolManifest>> ListAsync(CancellationToken ct)
    {
        var response = await SendAsync(
            new HostToolBridgeWire.Request("list", ConversationId), ct).ConfigureAwait(false);
        // A reply with no tool list is treated as an empty list.
        return response.Tools ?? Array.Empty<HostToolManifest>();
    }

    /// <summary>Invokes one tool; the host answers a refused or failed call with an error result rather than throwing.</summary>
    public async Task<HostToolResult> CallAsync(string name, JsonElement? arguments, CancellationToken ct)
    {
        var response = await SendAsync(
            new HostToolBridgeWire.Request("call", ConversationId, name, arguments), ct).ConfigureAwait(false);
        // A successful reply with no result is turned into a failed result, so callers never
        // receive null.
        return response.Result ?? new HostToolResult(
            "The host returned no result.", Array.Empty<HostToolImage>(), true);
    }

    private async Task<HostToolBridgeWire.Response> SendAsync(
        HostToolBridgeWire.Request request, CancellationToken ct)
    {
        // The endpoint is checked again before every connection, not only at construction.
        if (!LocalPipeEndpoint.IsValid(myEndpoint, HostToolBridgeWire.EndpointPrefix))
        {
            throw new InvalidOperationException("Invalid host tool connection.");
        }

        var pipe = new NamedPipeClientStream(".", myEndpoint,
            PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            try
            {
                // If no server instance accepts within 5000 ms, the caller gets an
                // InvalidOperationException rather than a TimeoutException.
                await pipe.ConnectAsync(5000, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException("Lanverel Code is not reachable; its tools are unavailable for this run.");
            }
            await LocalPipeEndpoint.WriteFrameAsync(pipe,
                JsonSerializer.SerializeToUtf8Bytes(request, HostToolBridgeWire.Json),
                HostToolBridgeWire.MaxRequestBytes,
                ct).ConfigureAwait(false);

            var bytes = await LocalPipeEndpoint.ReadFrameAsync(pipe, HostToolBridgeWire.MaxResponseBytes, ct)
                .ConfigureAwait(false);

            var response = JsonSerializer.Deserialize<HostToolBridgeWire.Response>(bytes, HostToolBridgeWire.Json)
                ?? throw new InvalidOperationException("The host tool connection returned no result.");
            // Only channel-level rejections throw. Tool failures come back as results with the
            // error flag set.
            if (!response.Ok)
            {
                throw new InvalidOperationException(response.Error ?? "The Lanverel Code tool connection refused the request.");
            }

            return response;
        }
        finally
        {
            pipe.Dispose();
        }
    }
}
