namespace SydeTor.Agent.Runtime;

/// <summary>
/// A request to move the running turn to another route changed state. Only an
/// <see cref="RouteSwitchStatus.Active"/> receipt means the turn now runs on the new route; a
/// pending or failed one (or none) leaves the previous route in place.
/// </summary>
public sealed record TurnRouteSwitchChanged(string TurnId, RouteSwitchReceipt? Receipt) : TurnEvent(TurnId);
