using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

/// <summary>Lifecycle of a model download job.</summary>
public enum OllamaDownloadPhase
{
    /// <summary>
    /// Cancelling comes before Cancelled; Downloaded, Cancelled and Failed are outcomes.
    /// </summary>
    Preparing,
    Downloading,
    Finalizing,
    Cancelling,
    Downloaded,
    Cancelled,
    Failed,
}
