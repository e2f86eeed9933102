namespace MileVan.Hosting;

/// <summary>Task owners that run without a window of their own, controlled by editor companions.</summary>
public static partial class HeadlessTaskHost
{
    /// <summary>The per-user folder where task owners publish their control endpoints for editor companions.</summary>
    public static string DiscoveryDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "MileVan", "task-control");
}
