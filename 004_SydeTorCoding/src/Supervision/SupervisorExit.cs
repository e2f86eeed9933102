namespace SydeTor.Coding.Supervision;

/// <summary>Why the supervised app last left the running state; <see cref="None"/> while it runs.</summary>
public enum SupervisorExit
{
    /// <summary>The app runs under supervision.</summary>
    None = 0,
    /// <summary>Same as <see cref="None"/>.</summary>
    Running = None,

    /// <summary>The person closed the app; watchdog restarts are suspended.</summary>
    IntentionalClose = 1,
    /// <summary>Same as <see cref="IntentionalClose"/>.</summary>
    Stopped = IntentionalClose,

    /// <summary>The app is relaunching into an installed fix; the next normal start clears it.</summary>
    ReadyForRelaunch = 2,
    /// <summary>Same as <see cref="ReadyForRelaunch"/>.</summary>
    Relaunch = ReadyForRelaunch,

    /// <summary>The repair helper owns the installation until a verified start reconciles it.</summary>
    Rollback = 3,

    /// <summary>A verified start acknowledged the installed repair.</summary>
    ReconciledSuccess = 4
}
