using SydeTor.Secrets;

namespace SydeTor.Coding;

/// <summary>
/// Checks and credentials for an HTTP-transport MCP server (<see cref="McpServerLaunch.Url"/>).
/// The URL text is checked as written, never rebuilt, and the bearer is looked up by name only
/// when the server is launched.
/// </summary>
public static class McpHttpLaunch
{
    /// <summary>
    /// Why the launch's HTTP transport cannot be used, or null when it can (or declares none).
    /// </summary>
    public static string? ValidationProblem(McpServerLaunch launch)
    {
        var url = launch.Url;
        if (url is null)
            return null;
        if (!string.IsNullOrWhiteSpace(launch.Command))
            return "Give either a command or a URL, not both.";
        if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            return "The URL is not a well-formed absolute address.";
        var https = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!https && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "Only http and https MCP servers are supported.";
        var rest = url[(https ? 8 : 7)..];
        var authority = rest.Split('/', 2)[0];
        if (authority.Contains('@', StringComparison.Ordinal))
            return "Put credentials in a bearer token reference, not in the URL.";
        if (url.Contains('?', StringComparison.Ordinal) || url.Contains('#', StringComparison.Ordinal))
            return "The URL must not carry a query or fragment.";
        if (!https && !IsLoopback(authority))
            return "Plain http is allowed only for servers on this computer; use https.";
        if (launch.BearerTokenReference is { } reference && !IsVariableName(reference) && StoredSecretName(reference) is null)
            return "The bearer token reference must name an environment variable or stored secret, not hold the token.";
        return null;
    }

    /// <summary>
    /// The bearer for <paramref name="launch"/>: the environment variable it names, else the stored
    /// secret of that name; null when it names none or nothing is found.
    /// </summary>
    public static async Task<string?> ResolveBearerAsync(
        McpServerLaunch launch, ISecretVault? vault, CancellationToken ct)
    {
        if (launch.BearerTokenReference is not { Length: > 0 } reference)
            return null;
        // A saved-credential placeholder ({{secret:name}}) names the stored secret directly.
        if (StoredSecretName(reference) is { } secret)
            return vault is null ? null : await vault.GetValueAsync(secret, ct).ConfigureAwait(false);
        if (Environment.GetEnvironmentVariable(reference) is { Length: > 0 } value)
            return value;
        return vault is null ? null : await vault.GetValueAsync(reference, ct).ConfigureAwait(false);
    }

    private static bool IsLoopback(string authority)
    {
        var host = authority.StartsWith('[')
            ? authority[..(authority.IndexOf(']') + 1)]
            : authority.Split(':')[0];
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.StartsWith("127.", StringComparison.Ordinal)
            || host == "[::1]";
    }

    /// <summary>The secret a whole-text <c>{{secret:name}}</c> reference names, or null.</summary>
    private static string? StoredSecretName(string reference) =>
        SecretReference.Names(reference) is [var name] && reference.Trim() == SecretReference.Placeholder(name) ? name : null;

    private static bool IsVariableName(string text) =>
        text.Length is > 0 and <= 128
        && (char.IsAsciiLetter(text[0]) || text[0] == '_')
        && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.');
}
