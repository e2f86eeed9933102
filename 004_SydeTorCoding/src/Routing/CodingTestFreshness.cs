namespace SydeTor.Coding.Routing;

/// <summary>Whether a test run still describes the checkout's current source.</summary>
public enum CodingTestFreshness
{
    /// <summary>The source matches what the run tested.</summary>
    Fresh,
    /// <summary>The source changed since the run.</summary>
    Stale,
    /// <summary>The current source could not be read to compare.</summary>
    Unreadable,
    /// <summary>No current checkout or result to compare against.</summary>
    Unavailable,
}
