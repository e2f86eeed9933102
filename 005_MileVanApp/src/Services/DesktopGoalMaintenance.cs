namespace MileVan.App.Services;

/// <summary>App-owned package maintenance delegated to the shared health machine.</summary>
public sealed record DesktopGoalMaintenance(Func<CancellationToken, Task> CheckAsync);
