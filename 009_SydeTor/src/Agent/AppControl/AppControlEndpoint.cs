namespace SydeTor.Agent.AppControl;

/// <summary>A local app's published control endpoint, as companions discover it.</summary>
/// <param name="App">The app name the record is kept under.</param>
/// <param name="DisplayName">The name shown to companions.</param>
/// <param name="Url">The loopback URL to post requests to.</param>
/// <param name="Token">The bearer token requests must carry.</param>
/// <param name="ProcessId">The process serving the endpoint.</param>
/// <param name="ProfileRoot">The data folder of the profile it serves.</param>
/// <param name="Version">The serving app's version, when known.</param>
/// <param name="PublishedUtc">When the record was published.</param>
public sealed record AppControlEndpoint(
    string App,
    string DisplayName,
    string Url,
    string Token,
    int ProcessId,
    string ProfileRoot,
    string? Version,
    DateTimeOffset PublishedUtc)
{
    /// <summary>When the serving process started, so a record of an exited process whose PID was reused is not trusted.</summary>
    public DateTimeOffset? ProcessStartUtc { get; init; }

    /// <summary>The profile the app currently serves, when it names one.</summary>
    public string? Profile { get; init; }
}
