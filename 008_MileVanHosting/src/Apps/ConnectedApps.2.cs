using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using MileVan.Hosting.Mcp;
using SydeTor.Agent.AppControl;
using SydeTor.Mcp.Core;
using SydeTor.Secrets;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Apps;

/// <summary>
/// Apps that the agent can use: the ones running on this computer with app control on, and any MCP
/// server somebody connects by URL (usually a customer's own CRM).
///
/// The agent does not receive every tool an app offers. It looks them up on demand with
/// <c>apps_find_tools</c>, runs one with <c>apps_call_tool</c> and asks the app's own assistant with
/// <c>apps_ask</c>.
/// </summary>
public sealed class ConnectedApps
{
    private readonly MileVanDataPaths _paths;
    private readonly ISecretVault _vault;
    private readonly ILogger? _logger;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>Client identification URL passed to OAuth sign-ins (see <see cref="ConnectAsync"/>).</summary>
    public Uri? PublicClientIdUrl { get; init; }

    /// <summary>How to open a browser on this computer.</summary>
    public Func<Uri, Task> OpenBrowser { get; init; }

    /// <summary>
    /// The client is shared by every sign-in. Redirects are not followed automatically, and each
    /// request times out after 30 seconds.
    /// </summary>
    private static readonly HttpClient OAuthHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    public ConnectedApps(MileVanDataPaths paths, ISecretVault vault, ILogger? logger = null)
    {
        _paths = paths;
        _vault = vault;
        _logger = logger;
        // When the variable is unset or is not an absolute URL, the value is null.
        PublicClientIdUrl = Uri.TryCreate(Environment.GetEnvironmentVariable("MILEVAN_OAUTH_CLIENT_ID"), UriKind.Absolute, out var url) ? url : null;
        OpenBrowser = DefaultOpenBrowser;
    }

    private ExternalMcpServersFile File => new(_paths);

    /// <summary>The apps available right now: the apps running on this computer, plus everything on the person's saved list.</summary>
    public async Task<IReadOnlyList<AppInfo>> ListAsync(CancellationToken ct = default)
    {
        await Task.CompletedTask;
        var servers = File.Read().Servers.Where(s => s.Url is not null).ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
        var apps = new List<AppInfo>();
        foreach (var endpoint in AppControlDiscovery.List())
        {
            apps.Add(new AppInfo(endpoint.App, endpoint.DisplayName, endpoint.Url, "running on this computer", Running: true, Saved: servers.ContainsKey(endpoint.App)));
        }
        // Running apps were added first, so a saved server whose name matches one of them,
        // ignoring case, is not listed a second time. That app keeps Saved set to true on its
        // running entry.
        foreach (var s in servers.Values.Where(s => apps.TrueForAll(a => !string.Equals(a.Name, s.Name, StringComparison.OrdinalIgnoreCase))))
        {
            apps.Add(new AppInfo(s.Name, s.Name, s.Url!, "connected by URL", Running: false, Saved: true));
        }
        return apps;
    }

    /// <summary>
    /// Connect one app.
    ///
    /// <paramref name="target"/> is either the name of an app already running on this computer
    /// (<c>lanverel</c>) or the URL of an MCP server somebody runs.
    ///
    /// For a remote server, <paramref name="tokenSecret"/> names a stored credential to use instead of
    /// signing in; otherwise the person signs in over OAuth, asking for <paramref name="scope"/>, and the
    /// access token is stored in the vault.
    /// </summary>
    public async Task<string> ConnectAsync(string target, string? name, string? tokenSecret, string? scope, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new ArgumentException("Say which app to connect: an app name such as lanverel, or a server URL.");
        }
        target = target.Trim();

        // Only absolute http or https URLs are treated as remote servers. Any other text is looked
        // up as the name of a running app.
        if (Uri.TryCreate(target, UriKind.Absolute, out var url) && url.Scheme is "http" or "https")
        {
            // An explicit name is trimmed and lowercased. The name is then checked, whether it
            // came from the caller or from the URL.
            var serverName = string.IsNullOrWhiteSpace(name) ? NameFromUrl(url) : name!.Trim().ToLowerInvariant();
            if (!ExternalMcpServersFile.IsValidName(serverName))
            {
                throw new ArgumentException($"'{serverName}' is not a usable name; pass a short name such as crm.");
            }

            // This default vault name is replaced when a stored credential is used, so the saved
            // entry then points at that credential instead.
            var secretName = SecretFor(serverName);
            string success;
            if (!string.IsNullOrWhiteSpace(tokenSecret))
            {
                // A stored credential is used directly as the Bearer token; only its name is saved
                // with the connection.
                var entry = await _vault.GetEntryAsync(tokenSecret!.Trim(), ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"No stored credential named '{tokenSecret}'. Ask the person to save the key with /secret {tokenSecret} and try again.");
                if (!Uri.TryCreate(entry.Site, UriKind.Absolute, out var storedUrl) || !string.Equals(storedUrl.GetLeftPart(UriPartial.Authority), url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"The stored credential '{tokenSecret}' is not saved for {url.GetLeftPart(UriPartial.Authority)}. Ask the person to save the key " +
                                                        $"for that site (in Settings > Credentials, with the site set to {url.GetLeftPart(UriPartial.Authority)}) and try again.");
                }
                secretName = tokenSecret!.Trim();
                success = "Connected with the stored key.";
            }
            else
            {
                // Sign the person in over OAuth and store the access token in the vault.
                var approved = await new McpOAuthLoopbackClient(OAuthHttp).SignInAsync(url, "Lanverel Code",
                    PublicClientIdUrl,
                    scope,
                    async approveUrl =>
                    {
                        _logger?.LogInformation("Sign-in for {Server}: approve at {Url}", serverName, approveUrl);
                        await OpenBrowser(approveUrl).ConfigureAwait(false);
                    },
                    TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
                await _vault.SetAsync(new SecretWriteRequest { Name = secretName, Value = approved.AccessToken, Kind = "generic", Site = url.GetLeftPart(UriPartial.Authority) }, ct).ConfigureAwait(false);
                success = "Signed in" + (string.IsNullOrWhiteSpace(approved.Scope) ? "." : $" with access: {approved.Scope}.");
            }

            // The entry is written only after the credential is in the vault, so the placeholder
            // it saves already resolves. A non-null status is an error message from the file.
            var status = File.UpsertHttp(serverName, url.ToString(), SecretReference.Placeholder(secretName));
            if (status is not null)
            {
                throw new InvalidOperationException(status);
            }

            // The connection is opened after the entry is saved, because OpenAsync reads the saved
            // entry. If this step fails, the entry and the credential remain saved.
            await using var relay = await OpenAsync(serverName, ct).ConfigureAwait(false);
            var listed = await relay.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
            return Describe(serverName, serverName, url.ToString(), $"{success} It offers {listed.Tools.Count} tools.");
        }

        var endpoint = AppControlDiscovery.Find(target) ?? throw new InvalidOperationException(
            $"No app named '{target}' is running on this computer with app control on. Running apps: " +
            string.Join(", ", AppControlDiscovery.List().Select(a => a.App).DefaultIfEmpty("none")) + ". Open it (Lanverel publishes its endpoint when it starts) or give its MCP URL.");

        var secret = SecretFor(endpoint.App);
        // The token from discovery is stored under the app's vault name, with the endpoint URL as
        // its site.
        await _vault.SetAsync(new SecretWriteRequest { Name = secret, Value = endpoint.Token, Kind = "generic", Site = endpoint.Url }, ct).ConfigureAwait(false);

        // A local app is saved with its endpoint URL, and the final argument marks it as coming
        // from this computer.
        var statusLocal = File.UpsertHttp(endpoint.App, endpoint.Url, SecretReference.Placeholder(secret), true);
        if (statusLocal is not null)
        {
            throw new InvalidOperationException(statusLocal);
        }

        return Describe(endpoint.App, endpoint.DisplayName, endpoint.Url, $"Connected to the app running on this computer.");
    }

    /// <summary>Forget an app: remove it from the list and delete its key from the vault.</summary>
    public async Task<string> DisconnectAsync(string name, CancellationToken ct = default)
    {
        var status = File.Remove(name);
        await _vault.DeleteAsync(SecretFor(name), ct).ConfigureAwait(false);
        return status ?? $"Disconnected {name}.";
    }

    /// <summary>Find the tools an app offers. Call apps_call_tool afterwards with one of the ids listed.</summary>
    public async Task<string> FindToolsAsync(string app, string query, int skip, CancellationToken ct = default)
    {
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        var tools = (await relay.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false)).Tools;

        // A server that offers find_tools itself answers with its own best matches.
        var proxy = Named(tools, "find_tools");
        if (proxy is not null)
        {
            return await CallRawAsync(relay, proxy, new JsonObject { ["query"] = query, ["skip"] = skip }, ct).ConfigureAwait(false);
        }

        // Terms are split on spaces and combined with OR, and each one matches anywhere in the
        // name or description, ignoring case. An empty or null query returns every tool.
        var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var matches = tools.Where(t => terms.Length == 0 || terms.Any(term => (t.Name + " " + t.Description).Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Select(t => new { id = t.Name, description = t.Description, readOnly = t.Annotations?.ReadOnlyHint, inputSchema = t.InputSchema })
            .ToList();

        // Results are returned in pages of 25 starting at skip, while total counts every match so
        // the caller can page.
        return JsonSerializer.Serialize(new { app, tools = matches.Skip(skip).Take(25), total = matches.Count, guide = "Call one with apps_call_tool using its id and an input matching inputSchema." }, Json);
    }

    /// <summary>Run one of the tools an app offers. <paramref name="input"/> is a JSON object of its arguments.</summary>
    public async Task<string> CallToolAsync(string app, string tool, JsonObject? input, string? request, string? operationId, CancellationToken ct = default)
    {
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        var tools = (await relay.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false)).Tools;

        // A server that offers call_tool also accepts a request and an operation id through it.
        var proxy = Named(tools, "call_tool");
        // A tool is called directly only when the server lists it and it is not one of the
        // find_tools, call_tool or ask operations. Everything else goes through call_tool when the
        // server offers it, so a name the server does not list can still reach it that way.
        if (tools.Any(t => t.Name == tool) && tool != proxy && tool != Named(tools, "find_tools") && tool != Named(tools, "ask"))
        {
            return await CallRawAsync(relay, tool, input, ct).ConfigureAwait(false);
        }

        if (proxy is not null)
        {
            // A JsonNode can have only one parent, so the input is cloned before it is placed
            // inside the new object.
            return await CallRawAsync(relay, proxy, new JsonObject { ["tool"] = tool, ["input"] = input?.DeepClone(), ["request"] = request, ["operation_id"] = operationId }, ct).ConfigureAwait(false);
        }

        throw new InvalidOperationException($"{app} has no tool '{tool}'. Use apps_find_tools to list what it offers.");
    }

    /// <summary>Ask a plain-language question of the app's own assistant.</summary>
    public async Task<string> AskAsync(string app, string request, string? conversationId, CancellationToken ct = default)
    {
        await using var relay = await OpenAsync(app, ct).ConfigureAwait(false);
        var tools = (await relay.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false)).Tools;
        var assistant = Named(tools, "ask") ?? throw new InvalidOperationException(app + " has no assistant to ask. Use apps_find_tools and apps_call_tool instead.");

        return await CallRawAsync(relay, assistant, new JsonObject { ["request"] = request, ["conversation_id"] = conversationId }, ct).ConfigureAwait(false);
    }

    private async Task<HttpMcpRelay> OpenAsync(string app, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(app))
        {
            throw new ArgumentException("app is required (see apps_list).");
        }

        // An app running on this computer takes precedence over a saved entry with the same name.
        // Its token comes fresh from discovery rather than from the vault.
        var local = AppControlDiscovery.Find(app);
        if (local is not null)
        {
            return await ConnectRelay(new Uri(local.Url), local.Token, app, ct).ConfigureAwait(false);
        }

        var server = File.Read().Servers.FirstOrDefault(s => string.Equals(s.Name, app, StringComparison.OrdinalIgnoreCase) && s.Url is not null)
            ?? throw new InvalidOperationException($"'{app}' is not connected. Use apps_list to see apps, then apps_connect.");

        string? bearer = null;
        // A server saved without a token reference is connected with no bearer token.
        if (server.BearerTokenReference is not null)
        {
            var secretName = SecretReference.Names(server.BearerTokenReference).FirstOrDefault()
                ?? throw new InvalidOperationException($"{app}'s saved token reference is malformed; connect it again.");
            bearer = await _vault.GetValueAsync(secretName, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"{app}'s token is missing from the vault; connect it again.");
        }

        return await ConnectRelay(new Uri(server.Url!), bearer, app, ct).ConfigureAwait(false);
    }

    private static async Task<HttpMcpRelay> ConnectRelay(Uri url, string? bearer, string app, CancellationToken ct)
    {
        try
        {
            return await HttpMcpRelay.ConnectAsync(url, bearer, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is rewrapped with the app name and URL. Other
            // failures, including cancellation, pass through unchanged.
            throw new InvalidOperationException($"Could not reach {app} at {url}: {exception.Message} If it was restarted or its sign-in expired, connect it again.");
        }
    }

    private static async Task<string> CallRawAsync(HttpMcpRelay relay, string tool, JsonObject? arguments, CancellationToken ct)
    {
        var parameters = new Dictionary<string, JsonElement>();
        // Entries whose value is null are dropped rather than sent as JSON null. Optional fields
        // such as conversation_id or operation_id are therefore left out when they are not given.
        foreach (var pair in arguments ?? [])
        {
            if (pair.Value is not null)
            {
                parameters[pair.Key] = JsonSerializer.SerializeToElement(pair.Value, Json);
            }
        }

        var result = await relay.CallToolAsync(new CallToolRequestParams { Name = tool, Arguments = parameters }, ct).ConfigureAwait(false);
        // Only text blocks are kept, joined by newlines. Images and other content blocks are not
        // returned.
        var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));

        // When the server flags the result as an error, its text is raised as the exception
        // message. A generic message is used when the server sent no text.
        return result.IsError == true ? throw new InvalidOperationException(text.Length > 0 ? text : "The app reported an error.") : text;
    }

    internal static string? Named(IEnumerable<Tool> tools, string operation)
    {
        var names = tools.Select(t => t.Name).ToList();
        if (names.Contains(operation))
        {
            return operation;
        }

        // ask is matched by the suffix ".assistant_ask", and every other operation by "." plus its
        // name. For example, "crm.find_tools" is found for find_tools. An exact name takes
        // precedence over a suffix match. Among suffix matches, the first one listed wins.
        var suffix = operation == "ask" ? ".assistant_ask" : "." + operation;
        return names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Vault names are lowercased, so "CRM" and "crm" share the key "app-crm".
    /// </summary>
    private static string SecretFor(string app) => "app-" + app.ToLowerInvariant();

    private static string NameFromUrl(Uri url)
    {
        var clean = new string(url.Host.Split('.')[0].ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        return clean is "localhost" or "127" or "" ? "crm" : clean.Length > 32 ? clean[..32] : clean;
    }

    private static string Describe(string name, string display, string url, string note) => JsonSerializer.Serialize(new
    {
        name,
        display,
        url,
        note,
        guide = "Use apps_find_tools with app=\"" + name + "\" to see what you can do, apps_call_tool to act, and apps_ask for why-questions."
    }, Json);

    /// <summary>The apps the agent can talk to. "Saved" are remembered; "Running" are live now.</summary>
    public sealed record AppInfo(string Name, string DisplayName, string Url, string Source, bool Running, bool Saved);

    private static async Task DefaultOpenBrowser(Uri url)
    {
        if (url.Scheme is not "https" and not "http")
        {
            // Only web addresses are opened; any other scheme could start a local program.
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Without a browser the URL stays in the log for the person to open by hand.
        }

        // This await keeps the method asynchronous so that it fits the OpenBrowser delegate.
        await Task.CompletedTask;
    }
}
