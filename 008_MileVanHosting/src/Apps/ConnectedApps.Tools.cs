/*
 * Lists, connects, disconnects and calls tools on MCP apps. An app is either discovered running on
 * this computer through AppControlDiscovery, or saved as a remote HTTP entry in the
 * ExternalMcpServersFile registry, with its credential kept in the secret vault. Every tool path
 * opens a connection through OpenAsync, which picks the local record or the saved entry, and then
 * LeaseAsync. LeaseAsync hashes the connection identity into a pool key, takes a pooled or fresh
 * HttpMcpRelay, and wraps it in AppRelayLease, which reruns an isCurrent check before returning
 * and before every list or call. Connect paths write the vault before the registry; browser
 * sign-ins also carry a registry snapshot and delete their own credential if registration fails.
 * Well-known tools such as find_tools, call_tool and ask are resolved by Named, either exactly or
 * by a relay prefix.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Catalog;
using SydeTor.Coding;
using SydeTor.Mcp.Core;
using SydeTor.Secrets;
using MileVan.Hosting.Mcp;
using ModelContext = ModelContextProtocol.Protocol;

namespace MileVan.Hosting.Apps;

public sealed partial class ConnectedApps
{
    /// <summary>
    /// Builds the list from running local apps first, then adds saved URL entries whose name no
    /// running app already uses, comparing names case-insensitively. Saved is true on a local app
    /// that also has a registry entry, so a name present in both places is reported once, as the
    /// running app.
    /// </summary>
    public async Task<IReadOnlyList<AppInfo>> ListAsync(CancellationToken ct = default)
    {
        await Task.CompletedTask;
        // Only entries with a URL count as connected apps. ToDictionary with a case-insensitive
        // comparer throws if two saved entries share a name that differs only in letter case.
        var saved = File.Read().Servers
            .Where(s => s.Url is not null)
            .ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
        var apps = new List<AppInfo>();
        foreach (var e in AppControlDiscovery.List())
            apps.Add(new AppInfo(e.App, e.DisplayName, e.Url, "running on this computer",
                Running: true, Saved: saved.ContainsKey(e.App)));
        foreach (var s in saved.Values.Where(s => apps.All(a => !string.Equals(a.Name, s.Name,
            StringComparison.OrdinalIgnoreCase))))
            apps.Add(new AppInfo(s.Name, s.Name, s.Url!, "connected by URL", Running: false, Saved: true));
        return apps;
    }

    /// <summary>
    /// Plain connect: a stored credential or a new sign-in overwrites the secret of the same name,
    /// and the registry entry is written without its previous Trusted or Required flags or a
    /// snapshot check.
    /// </summary>
    public Task<string> ConnectAsync(string target, string? name,
        string? tokenSecret, string? scope, CancellationToken ct = default)
        => ConnectCoreAsync(target, name, tokenSecret, scope, preserveExisting: false, ct);

    /// <summary>
    /// Opens the user's browser to sign in to their remote MCP server, then saves the resulting
    /// credential in the vault and the endpoint in the registry.
    /// </summary>
    public Task<string> ConnectOAuthAsync(string target, string? name,
        string? scope, CancellationToken ct = default)
    {
        // Browser sign-in needs an absolute http or https URL that McpHttpLaunch also accepts. The
        // check runs before any browser, vault or registry work, and a local app name is not
        // accepted here.
        if (!Uri.TryCreate(target, UriKind.Absolute, out var url)
            || url.Scheme is not ("https" or "http")
            || McpHttpLaunch.ValidationProblem(new McpServerLaunch { Url = target }) is not null)
            throw new ArgumentException("Use a valid secure MCP endpoint for browser sign-in.");
        // preserveExisting makes each sign-in a new, uniquely named secret, guards the registry
        // entry with a snapshot, keeps its flags, and returns without listing tools.
        return ConnectCoreAsync(target, name, tokenSecret: null, scope, preserveExisting: true, ct);
    }

    private async Task<string> ConnectCoreAsync(string target, string? name,
        string? tokenSecret, string? scope, bool preserveExisting, CancellationToken ct)
    {
        // Whitespace-only targets are rejected; the trimmed value is then used both for URL
        // parsing and for the local-app lookup.
        if (string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("Say which app to connect: an app name such as lanverel, or a server URL.");
        target = target.Trim();

        // A URL connects a remote relay whose credential lives in the vault. Two forms:
        // a stored key (tokenSecret) or an OAuth sign-in that goes through the browser.
        if (Uri.TryCreate(target, UriKind.Absolute, out var url) && url.Scheme is "http" or "https")
        {
            var serverName = string.IsNullOrWhiteSpace(name)
                ? NameFromUrl(url) : name.Trim().ToLowerInvariant();
            // Validated by the registry's own rules before anything is written to the vault.
            if (!ExternalMcpServersFile.IsValidName(serverName))
                throw new ArgumentException($"'{serverName}' is not a usable name; pass a short name such as crm.");
            ExternalMcpServer? existing = null;
            string? expectedSnapshot = null;
            if (preserveExisting)
            {
                // The entry and its snapshot are read together. UpsertHttp later receives the
                // snapshot, so the write can be refused if the entry changed after this read.
                var observed = File.ReadEntryForUpdate(serverName);
                existing = observed.Entry;
                expectedSnapshot = observed.Snapshot;
                // An existing entry under this name must have exactly the same URL by Uri
                // equality. Otherwise the call stops here, before any vault change, and the stored
                // name's casing is adopted for everything below.
                if (existing is not null && (!Uri.TryCreate(existing.Url, UriKind.Absolute, out var existingUrl) || existingUrl != url))
                    throw new InvalidOperationException("This connection name belongs to a different endpoint. Its settings and credential were kept.");
                serverName = existing?.Name ?? serverName;
            }
            // Plain connects use "app-<name>". Sign-ins append "-oauth-" and 32 hex digits from
            // the Guid's N format, e.g. app-sales-oauth-<32 hex>, so earlier sign-in credentials
            // are never overwritten by a new one.
            var secret = SecretFor(serverName) +
                (preserveExisting ? $"-oauth-{Guid.NewGuid():N}" : "");
            if (preserveExisting)
            {
                // Each browser sign-in keeps its own credential; cap how many one connection retains.
                var retained = (await _vault.ListAsync(ct).ConfigureAwait(false))
                    .Count(item => item.Name.StartsWith(SecretFor(serverName) + "-oauth-", StringComparison.Ordinal));
                // Counts vault items that start with this connection's "-oauth-" prefix. With
                // MaxRetainedSignIns at 32, a connection that already has 32 such credentials is
                // refused before the browser opens.
                if (retained >= MaxRetainedSignIns)
                    throw new InvalidOperationException("This connection has reached its retained sign-in limit. Review its saved credentials before signing in again.");
            }
            // These two flags let the finally block tell a new, unregistered credential apart from
            // everything else.
            var newSignIn = false;
            var registered = false;
            try
            {
                string information;
                // Only ConnectAsync can reach this branch, because ConnectOAuthAsync always passes
                // a null tokenSecret. An existing vault entry is used instead of a sign-in.
                if (!string.IsNullOrWhiteSpace(tokenSecret))
                {
                    var stored = await _vault.GetEntryAsync(tokenSecret.Trim(), ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException(
                            $"No stored credential named '{tokenSecret}'. Ask the person to save the key with /secret {tokenSecret} and try again.");
                    if (!Uri.TryCreate(stored.Site, UriKind.Absolute, out var storedSite) ||
                        !string.Equals(storedSite.GetLeftPart(UriPartial.Authority), url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"The stored credential '{tokenSecret}' is not saved for {url.GetLeftPart(UriPartial.Authority)}. Ask the person to save the key " +
                            $"for that site (in Settings > Credentials, with the site set to {url.GetLeftPart(UriPartial.Authority)}) and try again.");
                    // The registry then references the person's own secret name. The computed
                    // "app-" name is dropped and nothing new is written, so newSignIn stays false
                    // and the finally block deletes nothing.
                    secret = tokenSecret.Trim();
                    information = "Connected with the stored key.";
                }
                else
                {
                    var client = new McpOAuthLoopbackClient(OAuthHttp);
                    // SignInOverride replaces the whole browser hand-off. Otherwise the loopback
                    // client waits up to ten minutes, logs the approval URL and passes it to
                    // OpenBrowser.
                    var result = SignInOverride is not null
                        ? await SignInOverride(url, scope, ct).ConfigureAwait(false)
                        : await client.SignInAsync(url, OAuthClientName, PublicClientIdUrl, scope, approveUrl =>
                        {
                            _logger?.LogInformation("Sign-in for {Server}: approve at {Url}", serverName, approveUrl);
                            return OpenBrowser(approveUrl);
                        }, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
                    // A wrongly bound authorization must never reach the provider or become durable input.
                    McpOAuthLoopbackClient.RequireResourceBinding(url, result.Resource.AbsoluteUri);
                    // The access token is saved as a generic secret whose Site is the endpoint's
                    // scheme, host and port, which is the same form the stored-key check above
                    // compares.
                    var writeSecret = new SecretWriteRequest
                    {
                        Name = secret,
                        Value = result.AccessToken,
                        Kind = "generic",
                        Site = url.GetLeftPart(UriPartial.Authority)
                    };
                    if (preserveExisting)
                    {
                        // TryCreateAsync refuses an existing name instead of replacing it.
                        // newSignIn is set only after creation succeeds, so the finally block can
                        // remove only a credential this call created.
                        if (!await _vault.TryCreateAsync(writeSecret, ct).ConfigureAwait(false))
                            throw new InvalidOperationException("The sign-in credential could not be saved safely. Existing credentials were kept.");
                        newSignIn = true;
                    }
                    else
                        await _vault.SetAsync(writeSecret, ct).ConfigureAwait(false);
                    // Appends the granted scope when the provider returns one, e.g. "Signed in
                    // with access: read write."; otherwise it ends with a period.
                    information = $"Signed in{(string.IsNullOrWhiteSpace(result.Scope) ? "." : $" with access: {result.Scope}.")}";
                }
                // A cancellation that arrives after a fresh sign-in stops the call before the
                // registry write, and the finally block then removes the new credential.
                ct.ThrowIfCancellationRequested();
                // The registry holds only a placeholder reference to the secret, never the token.
                // Trusted and Required carry over from the existing entry only on the sign-in
                // path. A non-null result is an error message.
                var message = File.UpsertHttp(serverName, url.ToString(),
                    SecretReference.Placeholder(secret),
                    preserveExisting && existing?.Trusted == true,
                    preserveExisting && existing?.Required == true,
                    preserveExisting,
                    expectedSnapshot);
                if (message is not null)
                    throw new InvalidOperationException(message);
                // Set only after the registry accepted the entry. From here on, a failure no
                // longer removes the credential.
                registered = true;
                // Sign-in returns without opening the relay. The plain path lists tools to prove
                // the connection works, and an error there is thrown after the entry has already
                // been saved.
                if (preserveExisting)
                    return Describe(serverName, serverName, url.ToString(), information);
                await using var relay = await OpenAsync(serverName, ct).ConfigureAwait(false);
                var tools = await relay.ListToolsAsync(null, ct).ConfigureAwait(false);
                return Describe(serverName, serverName, url.ToString(),
                    $"{information} It offers {tools.Tools.Count} tools.");
            }
            finally
            {
                // A fresh sign-in that never reached the registry leaves no credential behind.
                if (newSignIn && !registered)
                    await _vault.DeleteAsync(secret, CancellationToken.None).ConfigureAwait(false);
            }
        }

        // Otherwise it is an app on this computer: its endpoint is already running.
        var local = AppControlDiscovery.Find(target);
        // The name is not a running local app, so a saved URL entry with that name, compared
        // case-insensitively, counts as already connected.
        if (local is null)
        {
            var saved = File.Read().Servers.FirstOrDefault(s =>
                s.Url is not null && string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase));
            if (saved is not null)
            {
                // The registry still holds this app's relay entry — it is already connected.
                await using var relay = await OpenAsync(saved.Name, ct).ConfigureAwait(false);
                // Listing tools opens the saved connection and checks it before the tool count is
                // reported.
                var tools = await relay.ListToolsAsync(null, ct).ConfigureAwait(false);
                return Describe(saved.Name, saved.Name, saved.Url!,
                    $"Connected using the saved connection. It offers {tools.Tools.Count} tools.");
            }
            // Lists the running app names, or "none" when discovery finds nothing.
            throw new InvalidOperationException(
                $"No app named '{target}' is running on this computer with app control on. " +
                $"Running apps: {string.Join(", ", AppControlDiscovery.List().Select(a => a.App).DefaultIfEmpty("none"))}. Open it (Lanverel publishes its endpoint when it starts) or give its MCP URL.");
        }

        // Store the app's token under its own secret name.
        var tokenSecretName = SecretFor(local.App);
        // The local app's token is written under "app-<app>" with SetAsync, overwriting any
        // earlier value on every connect. Its Site is the app's full URL.
        await _vault.SetAsync(new SecretWriteRequest
        {
            Name = tokenSecretName,
            Value = local.Token,
            Kind = "generic",
            Site = local.Url
        }, ct).ConfigureAwait(false);
        // Save only a reference to the token in the registry.
        var problem = File.UpsertHttp(local.App, local.Url,
            SecretReference.Placeholder(tokenSecretName), true, false, false, null);
        // Local entries are saved as trusted and not required, without a snapshot check, and with
        // preserveExisting false.
        if (problem is not null)
            throw new InvalidOperationException(problem);
        return Describe(local.App, local.DisplayName, local.Url,
            $"Connected to the app running on this computer.");
    }

    /// <summary>
    /// Reads the entry to adopt its stored name casing and snapshot, removes it together with its
    /// managed credential, and returns a problem as text instead of throwing. On success, the
    /// pooled sessions for that owner are retired.
    /// </summary>
    public async Task<string> DisconnectAsync(string name, CancellationToken ct = default)
    {
        var (entry, snapshot) = File.ReadEntryForUpdate(name);
        name = entry?.Name ?? name;
        var problem = File.Remove(name, retireManagedCredential: true, expectedSnapshot: snapshot);
        if (problem is not null)
            return problem;
        if (_sessions is not null)
            await _sessions.RetireOwnerAsync(PoolOwner(name)).ConfigureAwait(false);
        return problem ?? $"Disconnected {name}.";
    }

    // ------------------------------------------------------- tool discovery & dispatch

    public async Task<string> FindToolsAsync(string app, string? query, int skip, CancellationToken ct = default)
    {
        // When the app offers its own find_tools, the query and skip are forwarded and its raw
        // text is returned unchanged.
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        var offered = (await relay.ListToolsAsync(null, ct).ConfigureAwait(false)).Tools;
        var findTools = Named(offered, "find_tools");
        if (findTools is not null)
            return await CallRawAsync(relay, findTools, new JsonObject
            {
                ["query"] = query,
                ["skip"] = skip
            }, ct).ConfigureAwait(false);
        // Otherwise the tools are filtered here. A tool matches if any space-separated term
        // appears in its name plus description, ignoring case. For example, "create invoice"
        // matches tools that mention either word, and an empty query matches every tool.
        var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tools = offered
            .Where(t => terms.Length == 0 || terms.Any(term =>
                (t.Name + " " + t.Description).Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Select(t => new
            {
                id = t.Name,
                description = t.Description,
                readOnly = t.Annotations?.ReadOnlyHint,
                input = t.InputSchema
            })
            .ToList();
        // Returns a page of at most 25 tools after skip, while total counts every match before
        // paging.
        return JsonSerializer.Serialize(new
        {
            app,
            tools = tools.Skip(skip).Take(DefaultPageSize),
            total = tools.Count,
            hint = "Call one with apps_call_tool using its id and an input matching inputSchema."
        }, Json);
    }

    public Task<string> CallToolAsync(string app, string tool, JsonObject input,
        string request, string? operationId, CancellationToken ct = default)
        => CallToolCoreAsync(app, tool, input, request, operationId, false, ct);

    /// <summary>Runs a connected tool only when its preserved metadata declares a read.</summary>
    public Task<string> ReadToolAsync(string app, string tool, JsonObject input,
        string request, CancellationToken ct = default)
        => CallToolCoreAsync(app, tool, input, request, null, readOnly: true, ct);

    /// <summary>
    /// Failures while opening the connection or checking its tools become
    /// ToolCallNotDispatchedException, which tells callers that nothing was sent. Cancellation
    /// passes through unchanged.
    /// </summary>
    private async Task<string> CallToolCoreAsync(string app, string tool, JsonObject input,
        string request, string? operationId, bool readOnly, CancellationToken ct)
    {
        AppRelayLease relay;
        try { relay = await OpenAsync(app, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { throw new ToolCallNotDispatchedException($"The app connection could not open. No action was sent. {ex.Message}"); }
        await using (relay)
        {
            IReadOnlyList<ModelContext.Tool> tools;
            try
            {
                // Dispatch is intentionally limited to the app's current wire surface.
                // Never expose another tool from the same endpoint as if it were safe.
                tools = (await relay.ListToolsAsync(null, ct).ConfigureAwait(false)).Tools.ToArray();
                // A read is allowed only if the app's find_tools response for this tool name
                // satisfies AppControlReadContracts.DeclaresReadOnly. Without find_tools, the call
                // fails as not dispatched.
                if (readOnly)
                {
                    var checker = Named(tools, "find_tools")
                        ?? throw new InvalidOperationException("The app's tool catalog changed.");
                    var discovery = await CallRawAsync(relay, checker, new JsonObject
                        { ["query"] = tool, ["skip"] = 0 }, ct).ConfigureAwait(false);
                    if (!AppControlReadContracts.DeclaresReadOnly(discovery, tool))
                        throw new InvalidOperationException("This tool does not have a read-only contract. Use the action path and its normal approval checks.");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new ToolCallNotDispatchedException($"The app's tools could not be checked. No action was sent. {ex.Message}");
            }
            // A direct call needs a non-read request and a tool name that is actually listed, and
            // the tool must not be the dispatcher, find_tools or ask. Read calls therefore always
            // go through the dispatcher.
            var dispatcher = Named(tools, "call_tool");
            if (!readOnly &&
                tools.Any(t => t.Name == tool) &&
                tool != dispatcher && tool != Named(tools, "find_tools") &&
                tool != Named(tools, "ask"))
                return await CallRawAsync(relay, tool, input, ct).ConfigureAwait(false);
            // The input is deep-cloned because a JsonNode can belong to only one parent. A null
            // operation id is dropped by CallRawAsync.
            if (dispatcher is not null)
                return await CallRawAsync(relay, dispatcher, new JsonObject
                {
                    ["tool"] = tool,
                    ["input"] = input.DeepClone(),
                    ["request"] = request,
                    ["operation_id"] = operationId
                }, ct).ConfigureAwait(false);
            // Reached when the tool is neither callable directly nor routable through a
            // dispatcher.
            throw new InvalidOperationException(
                $"{app} has no tool '{tool}'. Use apps_find_tools to list what it offers.");
        }
    }

    // ----------------------------------------------------------- assistant interpreter

    public async Task<string> AskAsync(string app, string request, string? conversationId, CancellationToken ct = default)
    {
        // The assistant is found as an exact "ask" tool or one ending in ".assistant_ask". A null
        // conversation id is left out of the arguments.
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        var tools = (await relay.ListToolsAsync(null, ct).ConfigureAwait(false)).Tools;
        var ask = Named(tools, "ask")
                  ?? throw new InvalidOperationException(
                      $"{app} has no assistant to ask. Use apps_find_tools and apps_call_tool instead.");
        return await CallRawAsync(relay, ask, new JsonObject
        {
            ["request"] = request,
            ["conversation_id"] = conversationId
        }, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ shared

    /// <summary>
    /// A stable fingerprint of the exact current connection, without exposing its URL or its token reference.
    /// </summary>
    public string ConnectionScope(string app)
    {
        // A running local app takes precedence over a saved entry with the same name. For a local
        // app, only its name and profile feed the fingerprint. For a saved entry, the name, URL
        // and token reference feed it, so changing any one of these changes the hash.
        var local = AppControlDiscovery.Find(app);
        string binding;
        if (local is null)
        {
            var saved = File.Read().Servers.FirstOrDefault(s =>
                s.Name.Equals(app, StringComparison.OrdinalIgnoreCase) && s.Url is not null)
                ?? throw new InvalidOperationException("This connection is unavailable.");
            binding = $"saved:{saved.Name}:{saved.Url}:{saved.BearerTokenReference}";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(local.Profile))
                throw new InvalidOperationException("The app has not identified its active profile.");
            binding = $"local:{local.App}:{local.Profile}";
        }
        return SydeTor.Agent.Runtime.AgentInstructionRevisionPolicy.Hash(binding);
    }

    /// <summary>
    /// Reads a bounded, model-neutral source pack that preserves the source system, facet, portfolio, project,
    /// record, external identity, and observable version. Apps without a pack tool take the existing request path.
    /// </summary>
    public async Task<string> ReadContextPackAsync(
        string app, string expectedScope, string? query, CancellationToken ct = default)
    {
        // Check the exact saved connection before revealing provider names or resources.
        void RequireCurrentScope()
        { if (ConnectionScope(app) != expectedScope) throw new UnauthorizedAccessException("The connected profile changed. Review the goal's Lanverel connection before reading more data."); }
        // The scope is checked on entry, again just before dispatch, and once more after the read.
        // A profile switch at any of these points ends the read with UnauthorizedAccessException.
        RequireCurrentScope();
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        ModelContext.Tool[] offered;
        string json;
        var list = await relay.ListToolsAsync(null, ct).ConfigureAwait(false);
        offered = list.Tools.ToArray();
        // A direct get_context_pack tool is used only if it marks itself read-only. It is then
        // asked for at most 2000 tokens.
        var directPack = offered.FirstOrDefault(t => t.Name == "get_context_pack" &&
            t.Annotations?.ReadOnlyHint == true);
        if (directPack is not null)
        {
            // A source that already exposes its own public bounded reader needs no provider-specific discovery.
            json = await CallRawAsync(relay, directPack.Name, new JsonObject
            {
                ["query"] = query,
                ["maxTokens"] = 2000
            }, ct).ConfigureAwait(false);
        }
        else
        {
            // Without a direct reader, find_tools must list an entry whose id is
            // context.build-pack and whose readOnly is JSON true. A discovery response that is not
            // JSON makes Parse throw.
            var findTools = Named(offered, "find_tools")
                ?? throw new InvalidOperationException("The connection offers no source-pack discovery.");
            var discovery = await CallRawAsync(relay, findTools, new JsonObject
            {
                ["query"] = "context.build-pack",
                ["skip"] = 0
            }, ct).ConfigureAwait(false);
            using (var doc = JsonDocument.Parse(discovery))
                if (!doc.RootElement.TryGetProperty("tools", out var found) ||
                    !found.EnumerateArray().Any(t => t.TryGetProperty("id", out var id) && id.GetString() == "context.build-pack" &&
                        t.TryGetProperty("readOnly", out var readOnly) && readOnly.ValueKind == JsonValueKind.True))
                    throw new InvalidOperationException("The connection has no available read-only context pack tool.");

            // The pack is requested through the dispatcher with a 2000-token content budget and a
            // 3000-token wire budget; the query also serves as the request text.
            var dispatcher = Named(offered, "call_tool")
                ?? throw new InvalidOperationException("The connection has no tool dispatcher.");
            RequireCurrentScope();
            json = await CallRawAsync(relay, dispatcher, new JsonObject
            {
                ["tool"] = "context.build-pack",
                ["input"] = new JsonObject
                {
                    ["query"] = query,
                    ["maxTokens"] = 2000,
                    ["maxWireTokens"] = 3000,
                    ["purpose"] = "goals-prompt-and-execution",
                },
                ["request"] = query
            }, ct).ConfigureAwait(false);
        }
        RequireCurrentScope();
        // A dispatched call may wrap the pack's own result; unwrap a few levels and
        // reject anything that failed or did not complete.
        const int maxPolls = 3;
        // Each pass parses the current text and rejects error flags, success false, a non-empty
        // error string, and any state other than "Completed". If a string "result" is present, the
        // next pass checks that inner text instead. For example,
        // {"state":"Completed","result":"{...}"} yields the inner pack.
        for (var poll = 0; poll < maxPolls; poll++)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("The context pack was not a structured response.");
            if ((root.TryGetProperty("isError", out var error) && error.ValueKind == JsonValueKind.True) ||
                (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False) ||
                (root.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(message.GetString())))
                throw new InvalidOperationException("The connected app could not produce a verified context pack.");
            if (root.TryGetProperty("state", out var state) && state.GetString() != "Completed")
                throw new InvalidOperationException("The connected app's context read has not completed.");
            if (root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String &&
                result.GetString() is { } nested)
            {
                json = nested;
                continue;
            }
            break;
        }
        // Source text is untrusted evidence; keep a defensive size ceiling.
        if (json.Length > 32_000)
            throw new InvalidOperationException("The source pack exceeds the goal's review limit. Narrow the question.");
        // The limit of 32,000 counts UTF-16 characters of the final text.
        return json;
    }

    // ----------------------------------------------- endpoint: local app or remote relay

    /// <summary>
    /// Opens a verifying relay: a local app by its discovered endpoint and in-memory
    /// token, otherwise a saved remote MCP server by its URL and vault secret.
    /// </summary>
    private async ValueTask<AppRelayLease> OpenAsync(string app, CancellationToken ct)
    {
        // Every tool operation opens its connection here, so the checks made on an opened lease
        // apply to all of them.
        if (string.IsNullOrWhiteSpace(app))
            throw new ArgumentException("app is required (see apps_list).");
        var local = AppControlDiscovery.Find(app);
        if (local is not null)
        {
            // The whole discovery record is serialized as the configuration. isCurrent
            // re-serializes the current record and compares the text, so any changed field, such
            // as the token, URL or profile, makes the lease stale.
            var configuration = JsonSerializer.Serialize(local, Json);
            return await LeaseAsync(app, new Uri(local.Url), local.Token, configuration,
                    _ =>
                    {
                        // Matching strings cannot prove a restarted process. Revalidate
                        // the current user-scoped discovery record on every acquisition.
                        var current = AppControlDiscovery.Find(app);
                        return Task.FromResult(current is not null &&
                            JsonSerializer.Serialize(current, Json) == configuration);
                    }, ct)
                .ConfigureAwait(false);
        }
        // For saved entries, the registry snapshot stands in as the configuration, so any edit to
        // the registry changes both the pool key and the currency check.
        var (server, snapshot) = File.ReadEntryForUpdate(app);
        // A missing or URL-less entry also retires any pooled sessions that are still held under
        // this app's owner.
        if (server?.Url is null)
        {
            if (_sessions is not null)
                await _sessions.RetireOwnerAsync(PoolOwner(app)).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"'{app}' is not connected. Use apps_list to see apps, then apps_connect.");
        }
        string? bearer = null;
        if (server.BearerTokenReference is { } reference)
        {
            // Only the first secret name in the reference is used.
            var tokenSecretName = SecretReference.Names(reference).FirstOrDefault()
                ?? throw new InvalidOperationException($"{app}'s saved token reference is malformed; connect it again.");
            bearer = await _vault.GetValueAsync(tokenSecretName, ct).ConfigureAwait(false);
            // A vault entry that has vanished retires the pooled sessions before the error is
            // raised.
            if (bearer is null)
            {
                if (_sessions is not null)
                    await _sessions.RetireOwnerAsync(PoolOwner(app)).ConfigureAwait(false);
                throw new InvalidOperationException($"{app}'s token is missing from the vault; connect it again.");
            }
        }
        // The lease becomes stale when a local app with this name appears, when the registry
        // snapshot changes, or when the vault value no longer equals the bearer captured here.
        return await LeaseAsync(app, new Uri(server.Url), bearer, snapshot, async inner =>
        {
            if (AppControlDiscovery.Find(app) is not null ||
                File.ReadEntryForUpdate(app).Snapshot != snapshot)
                return false;
            var currentReference = server.BearerTokenReference;
            if (currentReference is null) return bearer is null;
            var name = SecretReference.Names(currentReference).FirstOrDefault();
            return name is not null && await _vault.GetValueAsync(name, inner).ConfigureAwait(false) == bearer;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Share one remote HTTP connection only for one endpoint, server name, bearer reference,
    /// and durable relay snapshot. Every use revalidates that exact configuration.
    /// </summary>
    private async ValueTask<AppRelayLease> LeaseAsync(string app, Uri url, string? bearer,
        string configuration, Func<CancellationToken, Task<bool>> isCurrent, CancellationToken ct)
    {
        // The key hashes the data root, endpoint, configuration and bearer with SHA-256 into 64
        // hex characters. A different token or snapshot therefore gets its own pooled session, and
        // the token itself is not part of the key text.
        var identity = JsonSerializer.Serialize(new { paths = _paths.RootDirectory, endpoint = url.AbsoluteUri, configuration, bearer }, Json);
        var keyBytes = Encoding.UTF8.GetBytes(identity);
        var key = Convert.ToHexString(SHA256.HashData(keyBytes));
        AppRelayLease result;
        if (_sessions is not null)
        {
            // The pool is given a factory that connects on its behalf; without a pool, a fresh
            // relay is opened and owned by the lease alone.
            var lease = await _sessions.AcquireAsync(PoolOwner(app), key,
                inner => Connect(url, bearer, app, inner), ct).ConfigureAwait(false);
            result = new AppRelayLease(lease.Value, lease, isCurrent);
        }
        else
        {
            var relay = await Connect(url, bearer, app, ct).ConfigureAwait(false);
            result = new AppRelayLease(relay, null, isCurrent);
        }
        // A lease that fails the check is retired and disposed, so a stale pooled session is not
        // handed to the next request.
        try
        {
            // Validate before any provider name or call can cross the connection boundary.
            // A cached connection may have opened before a durable revocation or replacement.
            if (!await isCurrent(ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("The app connection changed while it was opening. Review its current connection before continuing.");
            return result;
        }
        catch
        {
            result.Retire();
            await result.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Hashes the data root plus the lowercased app name, so "CRM" and "crm" share one owner.
    /// Disconnect and failed opens retire sessions by this owner.
    /// </summary>
    private string PoolOwner(string app)
        => SydeTor.Agent.Runtime.AgentInstructionRevisionPolicy.Hash(_paths.RootDirectory + "\n" + app.ToLowerInvariant());

    /// <summary>
    /// Only InvalidOperationException is reworded with the app name and URL; other exceptions pass
    /// through unchanged.
    /// </summary>
    private static async Task<HttpMcpRelay> Connect(Uri url, string? bearer, string app, CancellationToken ct)
    {
        try
        {
            return await HttpMcpRelay.ConnectAsync(url, bearer, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidOperationException(
                $"Could not reach {app} at {url}: {ex.Message} If it was restarted or its sign-in expired, connect it again.");
        }
    }

    /// <summary>
    /// Null-valued arguments are dropped, and each remaining node is serialized to a JsonElement.
    /// Only text content blocks are joined, one per line. An error result throws with that text, or
    /// with a default message if there is none.
    /// </summary>
    private static async Task<string> CallRawAsync(
        AppRelayLease relay, string tool, JsonObject arguments, CancellationToken ct)
    {
        var args = arguments
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => JsonSerializer.SerializeToElement(kv.Value, Json));
        var result = await relay.CallToolAsync(new ModelContext.CallToolRequestParams
        {
            Name = tool,
            Arguments = args
        }, ct).ConfigureAwait(false);
        var text = string.Join("\n", result.Content.OfType<ModelContext.TextContentBlock>().Select(c => c.Text));
        return result.IsError == true
            ? throw new InvalidOperationException(text.Length > 0 ? text : "The app reported an error.")
            : text;
    }

    /// <summary>
    /// An exact name wins. Otherwise the first listed name ending in "." plus the operation is
    /// returned, or ".assistant_ask" for ask. For example, ["crm.find_tools"] resolves "find_tools"
    /// to "crm.find_tools"; if nothing matches, the result is null.
    /// </summary>
    internal static string? Named(IEnumerable<ModelContext.Tool> tools, string operation)
    {
        var names = tools.Select(t => t.Name).ToList();
        if (names.Contains(operation)) return operation;
        // Relay-prefixed names (provider "crm" tool "context.build-pack" → "crm.context.build-pack");
        // exact names above win, so a tool that ends with another tool's name cannot be confused for it.
        var suffix = operation == "ask" ? ".assistant_ask" : "." + operation;
        return names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal));
    }

    private const int DefaultPageSize = 25;

    private const int MaxRetainedSignIns = 32;

    /// <summary>Secret names for connected apps share one prefix.</summary>
    private static string SecretFor(string app) => "app-" + app.ToLowerInvariant();

    private static string NameFromUrl(Uri url)
    {
        var host = url.Host.Split('.')[0].ToLowerInvariant();
        var name = new string(host.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        return name is "" or "localhost" or "127" ? "crm" : name[..Math.Min(name.Length, 32)];
    }

    private static string Describe(string name, string display, string url, string note) => JsonSerializer.Serialize(new
    {
        name, display, url, note,
        next = $"Use apps_find_tools with app=\"{name}\" to see what you can do, apps_call_tool to act, and apps_ask for why-questions."
    }, Json);

    /// <summary>
    /// Only http and https URLs are opened. If no shell handler is available, the exception is
    /// swallowed; the sign-in still waits, and the approval URL has already been logged.
    /// </summary>
    private static Task DefaultOpenBrowser(Uri url)
    {
        if (url.Scheme is not ("https" or "http")) return Task.CompletedTask;
        try
        {
            Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps a relay and an optional pool lease. Every list or call first reruns isCurrent, and a
    /// stale connection is retired before UnauthorizedAccessException is thrown.
    /// </summary>
    private sealed class AppRelayLease(
        HttpMcpRelay relay,
        McpSessionPool<HttpMcpRelay>.Lease? lease,
        Func<CancellationToken, Task<bool>> isCurrent) : IAsyncDisposable
    {
        public void Retire() => lease?.Retire();

        private async Task RequireCurrentAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (await isCurrent(ct).ConfigureAwait(false)) return;
            // Never leave a still-valid socket queued for the next request.
            Retire();
            throw new UnauthorizedAccessException("The app connection changed. Review its current connection before continuing.");
        }

        public async ValueTask<ModelContext.ListToolsResult> ListToolsAsync(
            ModelContext.ListToolsRequestParams? request, CancellationToken ct)
        {
            await RequireCurrentAsync(ct).ConfigureAwait(false);
            return await relay.ListToolsAsync(request, ct).ConfigureAwait(false);
        }

        public async ValueTask<ModelContext.CallToolResult> CallToolAsync(
            ModelContext.CallToolRequestParams request, CancellationToken ct)
        {
            await RequireCurrentAsync(ct).ConfigureAwait(false);
            return await relay.CallToolAsync(request, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// An unpooled relay is disposed directly. A pooled one is retired first if its transport
        /// faulted, and is then handed back through the lease.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (lease is null) return relay.DisposeAsync();
            if (relay.TransportFaulted) lease.Retire();
            return lease.DisposeAsync();
        }
    }
}
