namespace SydeTor.Coding.Supervision;

/// <summary>
/// Who supervises the adopted goals. Several names stand for one mode, as the hosts call them.
/// </summary>
public enum SupervisionMode
{
    /// <summary>No supervision: no automatic continuation or restart.</summary>
    Off = 0,
    /// <summary>Same as <see cref="Off"/>.</summary>
    Disabled = Off,
    /// <summary>Same as <see cref="Off"/>.</summary>
    Stopped = Off,

    /// <summary>Goals are watched and their progress recorded; nothing is continued or restarted.</summary>
    Observability = 1,
    /// <summary>Same as <see cref="Observability"/>.</summary>
    Observe = Observability,
    /// <summary>Same as <see cref="Observability"/>.</summary>
    Observing = Observability,
    /// <summary>Same as <see cref="Observability"/>.</summary>
    Observation = Observability,

    /// <summary>Built-in supervision owns the adopted goals: the installed app is watched, restarted and its goals continued.</summary>
    Managed = 2,
    /// <summary>Same as <see cref="Managed"/>.</summary>
    Active = Managed,
    /// <summary>Same as <see cref="Managed"/>.</summary>
    Installed = Managed,
    /// <summary>Same as <see cref="Managed"/>.</summary>
    Supervised = Managed,
    /// <summary>Same as <see cref="Managed"/>.</summary>
    Supervision = Managed,
    /// <summary>Same as <see cref="Managed"/>.</summary>
    Maintaining = Managed,
    /// <summary>Same as <see cref="Managed"/>: the external watchdog holds recovery.</summary>
    External = Managed,

    /// <summary>An external command-line controller holds supervision under a lease.</summary>
    ExternalCli = 3
}
