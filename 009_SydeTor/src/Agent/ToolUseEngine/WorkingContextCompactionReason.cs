namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Why the working context of a conversation was compacted.</summary>
public enum WorkingContextCompactionReason
{
    /// <summary>The history grew past what the route takes in full.</summary>
    Automatic,

    /// <summary>The user asked for it (/compact).</summary>
    UserRequested,

    /// <summary>The name some views give <see cref="UserRequested"/>.</summary>
    Manual = UserRequested,

    /// <summary>The name some views give <see cref="UserRequested"/>.</summary>
    OnDemand = UserRequested,
}
