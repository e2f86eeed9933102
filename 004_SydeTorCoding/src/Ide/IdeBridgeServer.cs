using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.AppControl;

namespace SydeTor.Coding.Ide;

/// <summary>
/// The loopback endpoint editors send selections to. Once started it publishes its URL and token as
/// <c>&lt;app&gt;.json</c> in the per-user <c>ide-bridge</c> folder (<see cref="DiscoveryPath"/>). Requests are JSON
/// objects whose <c>operation</c> is <c>hello</c> (the app's name and version) or <c>selection</c> (<c>file</c>,
/// <c>startLine</c>, <c>endLine</c>, <c>text</c>, <c>language</c>), which is handed to the delivery callback.
/// </summary>
public sealed class IdeBridgeServer(string app, string displayName, string? version,
    Func<IdeSelection, CancellationToken, Task<IdeDeliveryResult>> deliver, ILogger logger) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LoopbackDiscoveryDirectory _discovery = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ide-bridge"));
    private LoopbackJsonEndpoint? _endpoint;

    /// <summary>The discovery record editors read.</summary>
    public string DiscoveryPath => Path.Combine(_discovery.Directory, app + ".json");

    /// <summary>Opens the endpoint and publishes it; false when the record could not be written (the endpoint then closes).</summary>
    public bool Start()
    {
        if (_endpoint is not null) return true;
        _endpoint = _discovery.Serve(app, "/ide-bridge", HandleAsync, logger, (url, token) => new AppControlEndpoint(app, displayName,
            url, token, Environment.ProcessId, _discovery.Directory, version, DateTimeOffset.UtcNow))?.Endpoint;
        return _endpoint is not null;
    }

    private async Task<LoopbackJsonResult> HandleAsync(JsonObject input, CancellationToken ct)
    {
        switch (input["operation"]?.GetValue<string>())
        {
            case "hello":
                return LoopbackJsonResult.Ok(new JsonObject { ["app"] = app, ["displayName"] = displayName, ["version"] = version });
            case "selection":
                var selection = input.Deserialize<IdeSelection>(Json);
                if (selection is null || string.IsNullOrWhiteSpace(selection.File) || !Path.IsPathFullyQualified(selection.File)
                    || selection.StartLine < 1 || selection.EndLine < selection.StartLine)
                    return LoopbackJsonResult.Fail(400, "A selection needs a full file path and its lines.");
                var result = await deliver(selection with { Text = selection.Text ?? "" }, ct).ConfigureAwait(false);
                return result.Accepted
                    ? LoopbackJsonResult.Ok(new JsonObject { ["message"] = result.Message, ["sessionId"] = result.SessionId })
                    : LoopbackJsonResult.Fail(409, result.Message);
            default:
                return LoopbackJsonResult.Fail(400, "Unknown operation.");
        }
    }

    /// <summary>Withdraws the record and closes the endpoint.</summary>
    public async ValueTask DisposeAsync()
    {
        var endpoint = Interlocked.Exchange(ref _endpoint, null);
        if (endpoint is null) return;
        _discovery.Withdraw(app, Environment.ProcessId);
        await endpoint.DisposeAsync().ConfigureAwait(false);
    }
}
