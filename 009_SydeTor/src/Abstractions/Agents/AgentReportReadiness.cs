namespace SydeTor.Abstractions.Agents;

/// <summary>Whether a worker can be sent a report now.</summary>
public enum AgentReportReadiness
{
    /// <summary>Its runner takes a report.</summary>
    Ready,

    /// <summary>A turn driven from elsewhere runs on it; a report would not be seen to finish.</summary>
    Busy,

    /// <summary>Nothing is there to take a report.</summary>
    Offline,
}
