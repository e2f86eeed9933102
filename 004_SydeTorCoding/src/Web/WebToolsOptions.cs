namespace SydeTor.Coding.Web;

/// <summary>Settings of the <c>web.search</c> and <c>web.fetch</c> tools (configuration section <c>Coding:Web</c>).</summary>
public sealed class WebToolsOptions
{
    /// <summary>What <c>web.search</c> tells the model when no search key is stored.</summary>
    public string MissingKeyGuidance { get; set; } = "Web search is not configured: no search API key is stored.";

    /// <summary>The Brave Search web endpoint.</summary>
    public string SearchEndpoint { get; set; } = "https://api.search.brave.com/res/v1/web/search";

    /// <summary>The most results one search returns.</summary>
    public int MaxResults { get; set; } = 10;

    /// <summary>The most characters of page text <c>web.fetch</c> returns.</summary>
    public int MaxFetchCharacters { get; set; } = 40_000;
}
