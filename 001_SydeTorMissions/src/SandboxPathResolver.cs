namespace SydeTor.Missions;

/// <summary><see cref="ISandboxPathResolver"/> over one workspace folder.</summary>
public sealed class SandboxPathResolver(string root) : ISandboxPathResolver
{
    public string Root { get; } = Path.GetFullPath(root);

    public string Resolve(string path) => Path.GetFullPath(path, Root);
}
