namespace SydeTor.Agent.Runtime;

/// <summary>The saved record of one request to move a running turn to another route.</summary>
/// <param name="TurnId">The turn the switch is for.</param>
/// <param name="RequestId">The request's id; a repeated request with the same id is the same switch.</param>
/// <param name="LaneName">The lane to move to.</param>
/// <param name="Provider">The provider behind the lane, when known.</param>
/// <param name="Model">The model to move to.</param>
/// <param name="Status">Where the request stands.</param>
/// <param name="Reason">Why it stands there, when that needs saying.</param>
public sealed record RouteSwitchReceipt(
    string TurnId,
    string RequestId,
    string LaneName,
    string? Provider,
    string Model,
    RouteSwitchStatus Status,
    string? Reason = null);
