/*
 * Declares enums for permission card decisions, review findings freshness and review opinion
 * outcomes.
 */
namespace SydeTor.Chat.Components;

public enum PermissionCardDecision
{
    ApproveOnce,
    AlwaysAllow,
    Deny
}

public enum ReviewFindingsFreshness
{
    Current,
    Stale,
    Unknown
}

public enum ReviewOpinionState
{
    Findings,
    Empty,
    Refused,
    Malformed,
    Timeout,
    Unavailable,
    Held
}
