using System.Text.Json;

namespace MileVan.Hosting.Goals;

/// <summary>The files an installed app root carries beside its artifacts.</summary>
public static class GeneratedAppOut
{
    /// <summary>The app root's manifest.</summary>
    public const string ManifestFileName = "milevan-app.json";

    /// <summary>The marker a repair-selected app writes into its root when it starts.</summary>
    public const string RepairStartupOwnershipFileName = "repair-startup.json";

    /// <summary>How the manifest and the markers are written.</summary>
    public static JsonSerializerOptions ManifestJson { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>An installed app root: its manifest, the hashes of its files by relative path, and the root.</summary>
public sealed record GeneratedApp(string ManifestPath, IReadOnlyDictionary<string, string>? ArtifactHashes, string Root);
