using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// A JSON endpoint on the loopback interface at a free port: requests are POSTed JSON objects that carry
/// the endpoint's token as a bearer token, and each is answered by the handler.
/// </summary>
public sealed class LoopbackJsonEndpoint : IAsyncDisposable
{
    /// <summary>
    /// Kestrel refuses request bodies larger than 1,048,576 bytes before the handler reads them.
    /// </summary>
    private const int MaximumRequestBytes = 1024 * 1024;
    private readonly string _path;
    /// <summary>
    /// The token is kept as UTF-8 bytes so each request's token can be compared byte for byte with
    /// FixedTimeEquals.
    /// </summary>
    private readonly byte[] _token;
    private readonly Func<JsonObject, CancellationToken, Task<LoopbackJsonResult>> _handler;
    private readonly ILogger _logger;
    private WebApplication? _app;

    /// <summary>Creates the endpoint; <see cref="Start"/> opens it.</summary>
    public LoopbackJsonEndpoint(string path, string token,
        Func<JsonObject, CancellationToken, Task<LoopbackJsonResult>> handler, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        // A path of "api" becomes "/api", so both the mapped route and Url start with a slash.
        _path = path.StartsWith('/') ? path : "/" + path;
        _token = Encoding.UTF8.GetBytes(token);
        _handler = handler;
        _logger = logger;
    }

    /// <summary>The full URL requests are posted to; set once started.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Opens the endpoint on 127.0.0.1 at a port the system picks.</summary>
    public void Start()
    {
        // Calling Start again on an open endpoint does nothing, so the first port and Url are
        // kept.
        if (_app is not null) return;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options =>
        {
            // Port 0 makes the system choose a free port, so the real port is known only after the
            // app has started.
            options.Listen(IPAddress.Loopback, 0);
            options.Limits.MaxRequestBodySize = MaximumRequestBytes;
        });
        var app = builder.Build();
        app.MapPost(_path, HandleAsync);
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Url = address.TrimEnd('/') + _path;
        // _app is set only after the app has started and Url is filled in, so a failed start
        // leaves the endpoint unopened.
        _app = app;
    }

    /// <summary>
    /// Every branch sets one result that is written at the end, so refusals also come back as JSON
    /// objects with ok set to false.
    /// </summary>
    private async Task HandleAsync(HttpContext context)
    {
        LoopbackJsonResult result;
        var header = context.Request.Headers.Authorization.ToString();
        // The scheme check is case-sensitive, so "bearer x" is refused. FixedTimeEquals returns
        // false when the lengths differ, and its timing does not show where the bytes differ.
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header["Bearer ".Length..]), _token))
        {
            result = LoopbackJsonResult.Fail(401, "A valid token is required.");
        }
        else
        {
            JsonObject? input = null;
            try
            {
                // JSON that is valid but not an object, such as an array, becomes null through the
                // cast and gets 400. Malformed JSON is caught below and also gets 400.
                input = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted)
                    .ConfigureAwait(false) as JsonObject;
            }
            catch (JsonException)
            {
            }

            if (input is null)
            {
                result = LoopbackJsonResult.Fail(400, "The request must be a JSON object.");
            }
            else
            {
                try
                {
                    result = await _handler(input, context.RequestAborted).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Only the exception's type name is logged, not its message.
                    _logger.LogWarning("A loopback request to {Path} failed ({Error}).", _path, exception.GetType().Name);
                    result = LoopbackJsonResult.Fail(500, "The request could not be completed.");
                }
            }
        }

        context.Response.StatusCode = result.StatusCode;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(result.Body.ToJsonString(), context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>Closes the endpoint.</summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange lets only one caller stop the app, however often or concurrently
        // DisposeAsync runs.
        var app = Interlocked.Exchange(ref _app, null);
        if (app is null) return;
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }
}
