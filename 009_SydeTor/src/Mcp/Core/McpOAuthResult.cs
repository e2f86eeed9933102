namespace SydeTor.Mcp.Core;

/// <summary>The outcome of a browser sign-in: the access token, the scope granted and the resource it is bound to.</summary>
public sealed record McpOAuthResult(string AccessToken, string? Scope, Uri Resource);
