/*
 * Exposes one profile's goal mailbox to companion processes through a token-protected loopback
 * JSON endpoint that is advertised in a discovery directory. StartAsync resolves the mailbox
 * identity and refuses to start if another process already advertises that instance. It then
 * reuses or creates a token, starts the endpoint and publishes its descriptor, and DisposeAsync
 * withdraws and stops it. Both lifecycle methods share the identity, app name, endpoint and
 * published flag under one semaphore. Every request passes through HandleAsync, which checks the
 * target instance before dispatching and maps mailbox exceptions to HTTP-style status codes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Communication;

namespace MileVan.Hosting.Goals;

/// <summary>Authenticated identity-bound bridge between companions and that profile's installed goal-message service.</summary>
public sealed class GoalMailboxServer : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and they are used
    /// both to read send envelopes and to write every Ok payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IGoalMailbox _mailbox;
    private readonly MileVanDataPaths _paths;
    private readonly ILogger<GoalMailboxServer> _logger;
    /// <summary>
    /// Optional lookup override; when null, StartAsync asks GoalMailboxDiscovery.Find instead.
    /// </summary>
    private readonly Func<string, AppControlEndpoint?>? _find;
    private LoopbackJsonEndpoint? _endpoint;
    private GoalMailboxIdentity? _identity;
    private string? _app;
    /// <summary>
    /// _published makes a repeated StartAsync a no-op and tells DisposeAsync whether there is a
    /// discovery entry to withdraw.
    /// </summary>
    private bool _published, _disposed;
    /// <summary>
    /// A single permit, so start and dispose never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly LoopbackDiscoveryDirectory _discovery;

    public GoalMailboxServer(IGoalMailbox mailbox, MileVanDataPaths paths, ILogger<GoalMailboxServer> logger,
        LoopbackDiscoveryDirectory? discovery = null, Func<string, AppControlEndpoint?>? find = null)
    { _mailbox = mailbox; _paths = paths; _logger = logger; _find = find;
        _discovery = discovery ?? new LoopbackDiscoveryDirectory(GoalMailboxDiscovery.Directory); }

    internal AppControlEndpoint? PublishedEndpoint { get; private set; }

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        // If any step below throws, the catch disposes a started endpoint and clears
        // PublishedEndpoint before rethrowing, so a later StartAsync starts over.
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_published) return;
            var identity = await _mailbox.GetIdentityAsync(ct).ConfigureAwait(false);
            _identity = identity;
            // The app name is the key for both the token and the discovery entry; instance "a1"
            // becomes "code-a1".
            _app = "code-" + _identity.InstanceId;
            var existing = _find is null ? GoalMailboxDiscovery.Find(_identity.InstanceId) : _find(_identity.InstanceId);
            // An entry owned by the current process is accepted, so this process can publish again
            // over its own entry.
            if (existing is not null && existing.ProcessId != Environment.ProcessId) throw new InvalidOperationException("Another process already owns this Code goal inbox.");
            // A token already stored for this app name is reused; otherwise 32 random bytes become
            // a 64-character hex string.
            var token = _discovery.GetOrCreateToken(_app, () => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            _endpoint = new LoopbackJsonEndpoint("/goal-messages", token, HandleAsync, _logger);
            _endpoint.Start();
            PublishedEndpoint = new AppControlEndpoint(_app, "Lanverel Code goal conversations", _endpoint.Url, token,
                Environment.ProcessId, _paths.RootDirectory,
                typeof(GoalMailboxServer).Assembly.GetName().Version?.ToString(), DateTimeOffset.UtcNow)
            { ProcessStartUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime() };
            _published = _discovery.Publish(PublishedEndpoint);
            // A false result from Publish counts as failure: the endpoint is closed here and the
            // thrown exception still passes through the catch.
            if (!_published) { await _endpoint.DisposeAsync().ConfigureAwait(false); _endpoint = null; throw new InvalidOperationException("The Code goal inbox could not publish its identity."); }
        }
        catch { if (_endpoint is not null) await _endpoint.DisposeAsync().ConfigureAwait(false); _endpoint = null; PublishedEndpoint = null; throw; }
        finally { _lifecycle.Release(); }
    }

    internal async Task<LoopbackJsonResult> HandleAsync(JsonObject input, CancellationToken ct)
    {
        // Known exceptions become status codes: closed goal 409 with code "goal_closed", argument
        // 400, access 403, invalid operation 409, malformed JSON 400; any other exception
        // propagates.
        try
        {
            var operation = input["operation"]?.GetValue<string>();
            // Falls back to asking the mailbox when StartAsync has not yet set the identity.
            var identity = _identity ?? await _mailbox.GetIdentityAsync(ct).ConfigureAwait(false);
            // Only "hello" skips the instance check, so a companion can learn which profile it
            // reached.
            if (operation == "hello") return Ok("identity", identity);
            var requestedInstance = input["instanceId"]?.GetValue<string>();
            // A missing instanceId is null and never matches, so every other operation is rejected
            // with 409 unless it names this instance exactly.
            if (!string.Equals(requestedInstance, identity.InstanceId, StringComparison.Ordinal))
                return LoopbackJsonResult.Fail(409, "The message targets a different Code profile. Reconnect the intended goal.");
            if (operation == "list")
            {
                var contacts = await _mailbox.ListAsync(ct).ConfigureAwait(false);
                return Ok("contacts", contacts);
            }
            // Every operation after "list" needs a parseable GUID; a missing or malformed goalId
            // gives 400.
            if (!Guid.TryParse(input["goalId"]?.GetValue<string>(), out var goalId))
                return LoopbackJsonResult.Fail(400, "An immutable goal ID is required.");
            return operation switch
            {
                "rename" => Ok("contact", await _mailbox.RenameAsync(goalId, input["name"]?.GetValue<string>() ?? "",
                    input["handle"]?.GetValue<string>() ?? "", input["expectedRevision"]?.GetValue<long>() ?? -1, ct)
                    .ConfigureAwait(false)),
                "read" => Ok("thread", await ReadCompanionAsync(goalId, input, ct).ConfigureAwait(false)),
                "send" => Ok("message", await SendCompanionAsync(goalId,
                    (input["message"] is JsonNode message ? JsonSerializer.Deserialize<GoalMessageCommand>(message, Json) : null)
                        ?? throw new ArgumentException("An authenticated message envelope is required."), ct)
                    .ConfigureAwait(false)),
                _ => LoopbackJsonResult.Fail(400, "This connection only supports discovering, naming, reading and messaging goals.")
            };
        }
        catch (GoalMailboxClosedException e) { return new(409, new JsonObject { ["ok"] = false, ["code"] = "goal_closed", ["error"] = e.Message }); }
        catch (ArgumentException e) { return LoopbackJsonResult.Fail(400, e.Message); }
        catch (UnauthorizedAccessException e) { return LoopbackJsonResult.Fail(403, e.Message); }
        catch (InvalidOperationException e) { return LoopbackJsonResult.Fail(409, e.Message); }
        catch (JsonException) { return LoopbackJsonResult.Fail(400, "The goal message envelope is invalid."); }
    }

    /// <summary>Companion connections are text-only: a message that carries attachments is rejected, since a
    /// remote local path is not an upload. Files are attached in the target host's chat instead.</summary>
    private Task<GoalInboxMessage> SendCompanionAsync(Guid goalId, GoalMessageCommand message, CancellationToken ct)
    {
        // A null Attachments list passes, and so does an empty one.
        if (message.Attachments is { Count: > 0 })
            throw new ArgumentException("File upload is not supported by this companion connection. Attach files in the target Code chat on its host; a remote local path is not an upload.");
        return _mailbox.SendAsync(goalId, message, ct);
    }

    /// <summary>Unless host status is requested, a companion only receives the agent's replies.</summary>
    private async Task<GoalMessageThread> ReadCompanionAsync(Guid goalId, JsonObject input, CancellationToken ct)
    {
        // Defaults to afterSequence 0 and take 200 when the caller omits them.
        var thread = await _mailbox.ReadAsync(goalId, input["afterSequence"]?.GetValue<long>() ?? 0,
            input["take"]?.GetValue<int>() ?? 200, ct).ConfigureAwait(false);
        var includeHostStatus = input["includeHostStatus"]?.GetValue<bool>() ?? false;
        // The with-expression returns a copy of the thread that keeps only replies IsAgentReply
        // accepts.
        return includeHostStatus ? thread : thread with
        {
            Replies = thread.Replies.Where(GoalMailboxStatus.IsAgentReply).ToArray()
        };
    }

    /// <summary>
    /// Wraps the value under one named property, so Ok("contacts", list) carries {"contacts":
    /// [...]}.
    /// </summary>
    private static LoopbackJsonResult Ok<T>(string name, T value) => LoopbackJsonResult.Ok(
        new JsonObject { [name] = JsonSerializer.SerializeToNode(value, Json) });

    public async ValueTask DisposeAsync()
    {
        // Takes no cancellation token and waits for any StartAsync in progress to finish.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second dispose does nothing, and after disposal StartAsync throws
            // ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            // The entry is withdrawn with this process ID, matching the ID it was published with.
            if (_published && _app is not null) _discovery.Withdraw(_app, Environment.ProcessId);
            if (_endpoint is not null) await _endpoint.DisposeAsync().ConfigureAwait(false);
            _endpoint = null;
            _published = false;
            PublishedEndpoint = null;
        }
        finally { _lifecycle.Release(); }
    }
}
