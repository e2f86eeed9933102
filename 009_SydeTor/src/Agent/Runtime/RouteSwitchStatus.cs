namespace SydeTor.Agent.Runtime;

/// <summary>Where a request to move a running turn to another route (lane, provider, model) stands.</summary>
public enum RouteSwitchStatus
{
    /// <summary>Saved; the running turn has not taken it up yet.</summary>
    Requested,

    /// <summary>Taken up; the turn moves to the route at its next step.</summary>
    Accepted,

    /// <summary>Waiting behind another switch of the same turn.</summary>
    Queued,

    /// <summary>The route is being prepared (its model loaded) before the turn moves.</summary>
    Prepared,

    /// <summary>The turn is moving to the route.</summary>
    Applying,

    /// <summary>The turn moved to the route.</summary>
    Applied,

    /// <summary>The route answered on the turn's behalf.</summary>
    Confirmed,

    /// <summary>The turn now runs on the route.</summary>
    Active,

    /// <summary>Held while the route is busy with other work.</summary>
    HeldBusy,

    /// <summary>A later request of the same turn replaced it.</summary>
    Superseded,

    /// <summary>The turn was stopped before the switch took place.</summary>
    Stopped,

    /// <summary>Withdrawn before the switch took place.</summary>
    Cancelled,

    /// <summary>The turn ended before the switch took place.</summary>
    Interrupted,

    /// <summary>Refused: the turn is not the one running, or the route is not known.</summary>
    Rejected,

    /// <summary>The switch could not be saved or made.</summary>
    Failed
}
