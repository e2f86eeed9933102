using SydeTor.Coding.Tools.BackgroundShell;

namespace SydeTor.Coding.Commands;

/// <summary>Project commands of one task: discovered from its project files, reviewed, saved and run.</summary>
public interface ITaskProjectCommandControl
{
    Task<ProjectCommandDiscoveryResult> DiscoverAsync(
        TaskCommandBinding binding, string relativeDirectory = ".", CancellationToken ct = default);

    /// <summary>The saved revision of <paramref name="candidate"/>, or its discovered definition at revision 0.</summary>
    Task<TaskProjectCommandRevision> LoadAsync(
        TaskCommandBinding binding, ProjectCommandCandidate candidate, CancellationToken ct = default);

    /// <summary>Saves <paramref name="definition"/> when <paramref name="expected"/> is still the saved revision.</summary>
    Task<TaskProjectCommandRevision> SaveAsync(
        TaskCommandBinding binding, TaskProjectCommandRevision expected, TaskProjectCommandDefinition definition,
        CancellationToken ct = default);

    /// <summary>Runs the saved revision <paramref name="expected"/>.</summary>
    Task<BackgroundShellInfo> RunAsync(
        TaskCommandBinding binding, TaskProjectCommandRevision expected, CancellationToken ct = default);
}
