using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Services;

namespace MileVan.Hosting;

/// <summary>What installing a subscription CLI did: the CLI, its status after, and whether it was there already.</summary>
public sealed record SubscriptionCliInstallOutcome(
    SubscriptionCliLaneDescriptor Descriptor,
    SubscriptionCliStatus Status,
    bool AlreadyInstalled)
{
    public bool Succeeded => Status.Stage is SubscriptionCliStage.Installed or SubscriptionCliStage.NeedsLogin
        or SubscriptionCliStage.Ready or SubscriptionCliStage.AuthUnknown;

    public bool NeedsLogin => Status.Stage == SubscriptionCliStage.NeedsLogin;

    /// <summary>Why the install failed, in a line.</summary>
    public string ErrorSummary => Status.Message ?? Status.Stage.ToString();
}

/// <summary>Installs (npm -g), checks and signs in to the subscription CLIs that native lanes run (claude, codex, gemini-cli, grok-build).</summary>
public sealed class SubscriptionCliInstaller(SubscriptionCliSetupService setup)
{
    /// <summary>Every known CLI with its current status.</summary>
    public async Task<IReadOnlyList<SubscriptionCliEntry>> GetStatusesAsync(CancellationToken ct = default)
    {
        var entries = new List<SubscriptionCliEntry>();
        foreach (var descriptor in CodingLaneDiscovery.SubscriptionCliLanes)
            entries.Add(new SubscriptionCliEntry(descriptor, await setup.GetStatusAsync(descriptor.ProviderName, ct).ConfigureAwait(false)));
        return entries;
    }

    /// <summary>Installs the CLI named by <paramref name="nameOrAlias"/> unless it is installed already.</summary>
    public async Task<SubscriptionCliInstallOutcome> EnsureInstalledAsync(string nameOrAlias, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var descriptor = Resolve(nameOrAlias);
        var status = await setup.GetStatusAsync(descriptor.ProviderName, ct).ConfigureAwait(false);
        var present = new SubscriptionCliEntry(descriptor, status).IsInstalled || status.Stage == SubscriptionCliStage.Installed;
        if (!present)
            status = await setup.InstallAsync(descriptor.ProviderName, progress, ct).ConfigureAwait(false);
        return new SubscriptionCliInstallOutcome(descriptor, status, present);
    }

    /// <summary>Starts the CLI's own sign-in; false when it is not installed.</summary>
    public Task<bool> StartLoginAsync(string nameOrAlias, CancellationToken ct = default) =>
        setup.StartLoginAsync(Resolve(nameOrAlias).ProviderName, ct);

    private static SubscriptionCliLaneDescriptor Resolve(string nameOrAlias) =>
        CodingLaneDiscovery.TryResolveSubscriptionCli(nameOrAlias, out var descriptor)
            ? descriptor
            : throw new ArgumentException($"No subscription CLI is named {nameOrAlias}. Known: {string.Join(", ", CodingLaneDiscovery.SubscriptionCliLanes.Select(c => c.NativeLaneName))}.");
}
