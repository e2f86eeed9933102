/*
 * Serves the desktop's loopback JSON endpoint for editor companions and publishes it through
 * LoopbackDiscoveryDirectory. HandleAsync routes each request by its operation field. Missing or
 * unsupported fields get 400, and expected failures (invalid operation, bad argument, IO) get 409.
 * StartAsync opens and publishes the endpoint; DisposeAsync withdraws the published record, then
 * closes the endpoint.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.AppControl;
using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

/// <summary>
/// The desktop's loopback endpoint for editor companions, published in <see cref="HeadlessTaskHost.DiscoveryDirectory"/>
/// under <c>companion-&lt;profile&gt;</c>. Requests are JSON objects whose <c>operation</c> is <c>hello</c> (the profile),
/// <c>task.find</c> (<c>checkout</c>, <c>taskId</c>: the saved task working there) or, with a creation authority,
/// <c>task.create</c> (<c>workspace</c>, <c>operationId</c>: a new task, opened in the desktop).
/// </summary>
public sealed class IdeCompanionServer(string profileId, IdeCompanionTasks tasks, ILogger logger, IdeTaskCreation? creationAuthority = null)
    : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LoopbackDiscoveryDirectory _discovery = new(HeadlessTaskHost.DiscoveryDirectory);
    /// <summary>
    /// The name uses at most the first 24 characters of the profile id, lowercased: a profile id of
    /// "Alpha" gives "companion-alpha".
    /// </summary>
    private readonly string _app = "companion-" + profileId[..Math.Min(24, profileId.Length)].ToLowerInvariant();
    private LoopbackJsonEndpoint? _endpoint;

    /// <summary>Opens the endpoint and publishes it; a second start does nothing.</summary>
    public Task StartAsync()
    {
        if (_endpoint is not null) return Task.CompletedTask;
        // Serve can return null, which becomes an error here. The published record carries this
        // process id, the profile, the assembly version and the start time.
        _endpoint = _discovery.Serve(_app, "/companion", HandleAsync, logger, (url, token) => new AppControlEndpoint(_app, "Desktop tasks",
            url, token, Environment.ProcessId, profileId, typeof(IdeCompanionServer).Assembly.GetName().Version?.ToString(), DateTimeOffset.UtcNow))?.Endpoint
            ?? throw new InvalidOperationException("The companion endpoint could not be published.");
        return Task.CompletedTask;
    }

    private async Task<LoopbackJsonResult> HandleAsync(JsonObject input, CancellationToken ct)
    {
        try
        {
            // A missing operation gives 400. A non-string operation makes GetValue throw
            // InvalidOperationException, which the catch below turns into 409.
            switch (input["operation"]?.GetValue<string>())
            {
                case "hello":
                    return Ok(new { profileId });
                // Both checkout and taskId must be present; otherwise the request falls through to
                // 400.
                case "task.find" when input["checkout"]?.GetValue<string>() is { } checkout && input["taskId"]?.GetValue<string>() is { } id:
                    return await tasks.FindAsync(checkout, id, ct).ConfigureAwait(false) is { } found
                        ? Ok(new { task = found }) : LoopbackJsonResult.Fail(404, "No saved task works in that checkout.");
                // Without a creation authority, or when operationId does not parse as a Guid, the
                // request falls through to 400.
                case "task.create" when creationAuthority is not null && input["workspace"]?.GetValue<string>() is { } workspace
                                        && Guid.TryParse(input["operationId"]?.GetValue<string>(), out var operation):
                    return Ok(new { task = await creationAuthority.CreateAsync(workspace, operation, ct).ConfigureAwait(false) });
                default:
                    return LoopbackJsonResult.Fail(400, "The operation is not supported.");
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
        {
            // Any other exception type passes on to the endpoint.
            return LoopbackJsonResult.Fail(409, exception.Message);
        }
    }

    /// <summary>
    /// The web serializer defaults give camelCase names, so the hello reply is {"profileId": ...}.
    /// </summary>
    private static LoopbackJsonResult Ok(object value) => LoopbackJsonResult.Ok(JsonSerializer.SerializeToNode(value, Json)!.AsObject());

    /// <summary>Withdraws the record and closes the endpoint.</summary>
    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange lets only one DisposeAsync call act. The discovery record is
        // withdrawn before the endpoint is closed.
        var endpoint = Interlocked.Exchange(ref _endpoint, null);
        if (endpoint is null) return;
        _discovery.Withdraw(_app, Environment.ProcessId);
        await endpoint.DisposeAsync().ConfigureAwait(false);
    }
}
