using SydeTor.Coding.Routing;

namespace SydeTor.Coding;

/// <summary>
/// Launch configuration for the authorized local MCP server used by native coding
/// agents. The nonempty command may be relative, in which case the harness resolves
/// it within the selected workspace before the native agent starts.
/// Exactly one transport: the default local stdio <b>Command</b>, or an authenticated
/// <b>Url</b> carrying a bearer reference.
/// </summary>
public sealed class McpServerLaunch
{
    /// <summary>
    /// Process command that starts the local MCP stdio server. Leave empty when the
    /// host is configuring an HTTP <see cref="Url"/> server instead.
    /// </summary>
    public string? Command { get; set; }

    /// <summary>Arguments passed to <see cref="Command"/>.</summary>
    public List<string> Arguments { get; set; } = [];

    /// <summary>Values injected into the native agent MCP server environment.</summary>
    public Dictionary<string, string> Environment { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Native-agent-visible name used by the permission policy. Defaults to the
    /// repository MCP server's stable <c>milevan</c> name.
    /// </summary>
    public string ServerName { get; set; } = DefaultServerName;

    /// <summary>
    /// Const so it can serve as the ServerName default and be compared against without an instance.
    /// </summary>
    public const string DefaultServerName = "milevan";

    /// <summary>
    /// HTTP transport endpoint for the selected session-bound MCP server. It names a
    /// host-configured pre-existing local slot; the text is not the credential and is
    /// never echoed in provider arguments or a transcript. Only the env-var name in
    /// <see cref="BearerTokenReference"/> reaches the provider argv. Mutually
    /// exclusive with a nonempty <see cref="Command"/>: a provider receives exactly
    /// one transport, decided by the harness and not a free-form argv edit.
    /// The text is contract-unparsed (order contract §5): never <c>new Uri(...)</c>,
    /// never <c>Uri.TryCreate(...Relative...)</c>; provenance comes from
    /// <c>Uri.IsWellFormedOriginalString()</c> plus the ordinal checks in
    /// <c>McpHttpLaunch.ValidationProblem</c>.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// <b>Name</b> of an environment variable the provider reads (Codex
    /// <c>--bearer-token-env-var</c>, Claude <c>--header
    /// "Authorization:Bearer ${NAME}"</c>). Never the credential text itself: the
    /// value is looked up only at launch inside the child's <c>Process.Environment</c>
    /// or <c>WorkerCredentialPlan.Resolve</c>, and a totality test walks every
    /// logging surface for the canary.
    /// </summary>
    public string? BearerTokenReference { get; set; }

    /// <summary>Host attestation that the selected HTTP endpoint is already the authorized SydeTor surface.</summary>
    public bool Trusted { get; set; }

    /// <summary>Host policy that selected-session MCP setup failure must stop the execution attempt.</summary>
    public bool Required { get; set; }

    /// <summary>
    /// Whether a transport is declared. A malformed remote (for example a URL with
    /// userinfo or query material) is still "configured" so the lane fails closed at
    /// provenance rather than silently running without it; the stdio empty-command
    /// rule for the default lane is unchanged.
    /// </summary>
    public bool IsConfigured => Url is not null
        ? McpHttpLaunch.ValidationProblem(this) is null && string.IsNullOrWhiteSpace(Command)
        : !string.IsNullOrWhiteSpace(Command);
}
