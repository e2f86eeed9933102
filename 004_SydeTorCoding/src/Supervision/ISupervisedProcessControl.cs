namespace SydeTor.Coding.Supervision;

/// <summary>The platform's hold on the supervised app's process, as the watchdog uses it.</summary>
public interface ISupervisedProcessControl
{
    /// <summary>True while the exact process (id, start time, executable) runs.</summary>
    bool IsExactProcessAlive(SupervisorHost host);

    /// <summary>True while the pinned artifact on disk is the one recorded.</summary>
    bool ArtifactMatches(SupervisionState state);

    /// <summary>Verifies the installed executable's signature; throws when it does not verify.</summary>
    Task VerifyArtifactAsync(string executable, CancellationToken ct);

    /// <summary>Stops the exact process, if it still runs.</summary>
    void StopExact(SupervisorHost host);

    /// <summary>Starts the pinned app, handing it <paramref name="token"/>; returns its placeholder host.</summary>
    SupervisorHost StartExact(SupervisionState state, string token);
}
