namespace MileVan.Hosting;

/// <summary>A task cannot be resumed until the user has checked what a previous run left behind.</summary>
public sealed class TaskRecoveryRequiredException(string reason)
    : InvalidOperationException(reason);
