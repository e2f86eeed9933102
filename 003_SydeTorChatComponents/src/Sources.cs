namespace SydeTor.Chat.Components;

/// <summary>Supplies the working-tree status and per-file diffs shown in the changes view.</summary>
public interface IChangesSource
{
    Task<ChangesSnapshot> GetStatusAsync(CancellationToken ct);

    Task<ChangesDiff> GetDiffAsync(ChangedFile file, CancellationToken ct);
}

/// <summary>Checks a link destination before the chat lets it be followed.</summary>
public interface IChatLinkVerifier
{
    Task<string> VerifyAsync(string destination, CancellationToken ct);
}

/// <summary>Reads and drives the preparation of a work checkout.</summary>
public interface ICheckoutPreparationSource
{
    string RelativeDirectory { get; }

    Task<CheckoutPreparationView> ReadAsync(CancellationToken ct);

    Task<CheckoutPreparationActivityView> ReadActivityAsync(CancellationToken ct);

    /// <summary>
    /// StopAsync takes the Guid type that StartAsync returns. The version-taking calls, unlike the
    /// reads, take no cancellation token.
    /// </summary>
    Task<Guid> StartAsync(long expectedVersion);

    Task StopAsync(Guid runId);

    Task InspectAsync(long expectedVersion);

    Task RestoreAsync(long expectedVersion, Guid revisionId);
}

/// <summary>Builds a preview of the context that a draft message would send.</summary>
public interface IContextInspectorSource
{
    Task<SydeTor.Agent.Runtime.ContextDraftView> ReadDraftAsync(string text, CancellationToken ct);
}
