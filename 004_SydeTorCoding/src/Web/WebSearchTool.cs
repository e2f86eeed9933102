/*
 * Contracts for getting a web-search key, which may be null, and for named search providers.
 */
namespace SydeTor.Coding.Web;

public interface IWebSearchKeySource
{
    Task<string?> GetKeyAsync(CancellationToken ct);
}

public interface IWebSearchProvider
{
    string Name { get; }
    Task<IReadOnlyList<WebSearchHit>> SearchAsync(WebSearchQuery query, CancellationToken ct);
}
