namespace SydeTor.Coding;

/// <summary>Whether a lane can start a turn now, as the route menu shows it.</summary>
public enum CodingRouteAvailability
{
    /// <summary>The lane can take a turn.</summary>
    Available,

    /// <summary>The lane names no model, so there is nothing to run.</summary>
    NoModel,

    /// <summary>Only models on this device may run for the task, and nothing shows this lane's model does.</summary>
    LocalOnlyHeld,

    /// <summary>
    /// The lane's connection is available and its model free (it runs on this device), but the model is
    /// being downloaded again, so the lane waits until the update ends.
    /// </summary>
    ConnectionAvailableFreeUpdating
}
