namespace SydeTor.LlmRouting;

/// <summary>A period of tracked usage; a missing end leaves that side open.</summary>
public sealed record TimeRange(DateTime? Start, DateTime? End)
{
    /// <summary>From midnight UTC on.</summary>
    public static TimeRange Today() => new(DateTime.UtcNow.Date, null);
}
