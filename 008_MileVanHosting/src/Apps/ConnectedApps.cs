using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.AppControl;
using SydeTor.Coding;
using SydeTor.Mcp.Core;
using SydeTor.Secrets;
using MileVan.Hosting.Mcp;
using ModelContext = ModelContextProtocol.Protocol;

namespace MileVan.Hosting.Apps;

/// <summary>
/// Connects the agent to apps that expose an MCP endpoint. Local apps
/// are found by their published endpoint documents; remote ones by their
/// saved MCP relay entries.
/// </summary>
public sealed partial class ConnectedApps(MileVanDataPaths paths, ISecretVault vault,
    Microsoft.Extensions.Logging.ILogger? logger = null,
    McpSessionPool<HttpMcpRelay>? sessions = null)
{
    public sealed record AppInfo(
        string Name, string DisplayName, string Url, string Source, bool Running, bool Saved);

    private readonly MileVanDataPaths _paths = paths;
    private readonly ISecretVault _vault = vault;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger = logger;
    private readonly McpSessionPool<HttpMcpRelay>? _sessions = sessions;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only an absolute URI in this variable is used; anything else, or an unset variable, leaves
    /// this null.
    /// </summary>
    public Uri? PublicClientIdUrl { get; init;
    } = Uri.TryCreate(
        Environment.GetEnvironmentVariable("MILEVAN_OAUTH_CLIENT_ID"),
        UriKind.Absolute, out var clientIdUrl) ? clientIdUrl : null;

    /// <summary>Opens the sign-in page in the default browser.</summary>
    public Func<Uri, Task> OpenBrowser { get; init;
    } = DefaultOpenBrowser;

    /// <summary>Test hook for the OAuth hand-off — returns the sign-in result directly.</summary>
    internal Func<Uri, string?, CancellationToken, Task<McpOAuthResult>>? SignInOverride { get; init; }

    /// <summary>The name the provider shows on its consent screen for the connection it issues.</summary>
    public string OAuthClientName { get; init; } = "Lanverel Code";

    /// <summary>
    /// A new registry object is created on every access, so nothing from an earlier read is held
    /// here.
    /// </summary>
    private ExternalMcpServersFile File => new(_paths);

    /// <summary>
    /// Redirects come back to the caller instead of being followed, and each request gives up after
    /// 30 seconds. Every sign-in shares this one client.
    /// </summary>
    private static readonly HttpClient OAuthHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(30) };
}
