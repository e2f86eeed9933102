namespace SydeTor.Coding.Web;

/// <summary>A web search as the tool asks a provider for it.</summary>
public sealed record WebSearchQuery(string Query, int Count = 5);

/// <summary>One result of a web search.</summary>
public sealed record WebSearchHit(string Title, string Url, string? Snippet);
