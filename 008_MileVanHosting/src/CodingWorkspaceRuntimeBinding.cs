namespace MileVan.Hosting;

/// <summary>
/// A workspace as the runtime works in it: the profile, the folder, and the session it runs under
/// (<paramref name="established"/> once that session is saved in its catalog).
/// </summary>
public sealed class CodingWorkspaceRuntimeBinding(MileVanDataPaths paths, string root, WorkspaceSessionInfo session, bool established)
{
    /// <summary>The profile's data folder.</summary>
    public MileVanDataPaths Paths { get; } = paths;

    /// <summary>The folder the workspace works in.</summary>
    public string Root { get; } = root;

    /// <summary>The session the workspace runs under.</summary>
    public WorkspaceSessionInfo Session { get; } = session;

    /// <summary>Whether <see cref="Session"/> is saved in its catalog.</summary>
    public bool Established { get; } = established;
}
