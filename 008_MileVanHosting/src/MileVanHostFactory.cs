namespace MileVan.Hosting;

/// <summary>
/// A profile opened without a repository, for a command that works across its workspaces: its data folder
/// and the live runner of a task, when this process has one open. (MileVanHost.cs holds other, older classes.)
/// </summary>
public sealed class MileVanHost(MileVanDataPaths paths, Func<string, ConversationRunner?> runners)
{
    /// <summary>The profile's data folder.</summary>
    public MileVanDataPaths Paths { get; } = paths;

    /// <summary>The live runner of <paramref name="taskId"/>, or null when none is open in this process.</summary>
    public ConversationRunner? Runner(string taskId) => runners(taskId);
}

/// <summary>Opens a <see cref="MileVanHost"/> on a profile.</summary>
public static class MileVanHostFactory
{
    /// <summary>The host of the profile at <paramref name="paths"/>, finding live task runners through <paramref name="runners"/>.</summary>
    public static Task<MileVanHost> CreateAsync(MileVanDataPaths paths, Func<string, ConversationRunner?> runners) =>
        Task.FromResult(new MileVanHost(paths, runners));
}
