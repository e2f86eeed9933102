using SydeTor.Agent.AppControl;

namespace SydeTor.Agent.Communication;

/// <summary>Where the goal inboxes of this user's profiles publish themselves, so companions can find them.</summary>
public static class GoalMailboxDiscovery
{
    /// <summary>The per-user folder of published goal inboxes.</summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "SydeTor", "goal-mailboxes");

    /// <summary>The live published endpoint of the inbox <paramref name="instanceId"/>, or <c>null</c>.</summary>
    public static AppControlEndpoint? Find(string instanceId) =>
        new LoopbackDiscoveryDirectory(Directory).Find("code-" + instanceId);
}
