namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>Where a Codex CLI on the PATH really lives.</summary>
public static class CodexCliLaunchPath
{
    /// <summary>The final target of <paramref name="path"/> when it is a link (npm installs links), else null.</summary>
    public static string? Resolve(string path)
    {
        try
        {
            return File.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
