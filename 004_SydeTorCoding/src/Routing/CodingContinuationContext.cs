using System.Text.Json.Serialization;

namespace SydeTor.Coding.Routing;

/// <summary>
/// The user's original request for a job and the updates they sent while it ran, in order: what
/// a resumed or steered turn continues from. Saved with the job, so it survives a restart.
/// </summary>
public sealed record CodingContinuationContext
{
    [JsonConstructor]
    public CodingContinuationContext(string originalRequest, IReadOnlyList<string> updates)
    {
        OriginalRequest = originalRequest;
        Updates = updates;
    }

    /// <summary>A job with no updates yet.</summary>
    public CodingContinuationContext(string originalRequest)
        : this(originalRequest, [])
    {
    }

    public string OriginalRequest { get; init; }

    public IReadOnlyList<string> Updates { get; init; }

    /// <summary>The user's own words only, the request and then each update: never text the model wrote.</summary>
    [JsonIgnore]
    public string AuthenticatedUserRequest =>
        string.Join("\n\n", Updates.Prepend(OriginalRequest));

    /// <summary>The same job with one more user update.</summary>
    public CodingContinuationContext WithUpdate(string update) =>
        this with { Updates = [.. Updates, update] };
}
