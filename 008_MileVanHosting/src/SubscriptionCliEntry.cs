using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Services;

namespace MileVan.Hosting;

/// <summary>
/// A subscription CLI's lane descriptor joined to its live install/auth status.
/// </summary>
public sealed record SubscriptionCliEntry(
    SubscriptionCliLaneDescriptor Descriptor, SubscriptionCliStatus Status)
{
    /// <summary>The CLI was found on this computer.</summary>
    public bool IsInstalled => Status.Stage is SubscriptionCliStage.NeedsLogin
        or SubscriptionCliStage.Ready or SubscriptionCliStage.AuthUnknown;

    /// <summary>
    /// AuthUnknown counts as installed, but it is neither ready nor needing login.
    /// </summary>
    public bool IsReady => Status.Stage == SubscriptionCliStage.Ready;
    public bool NeedsLogin => Status.Stage == SubscriptionCliStage.NeedsLogin;
}
