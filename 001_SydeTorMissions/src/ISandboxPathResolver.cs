namespace SydeTor.Missions;

/// <summary>The worker's workspace: the folder a tool starts in and the one its relative paths use.</summary>
public interface ISandboxPathResolver
{
    /// <summary>The full path of the workspace.</summary>
    string Root { get; }

    /// <summary>The full path of <paramref name="path"/>: a relative path under <see cref="Root"/>, an absolute path as given.</summary>
    string Resolve(string path);
}
