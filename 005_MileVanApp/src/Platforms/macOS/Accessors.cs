using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Platforms.macOS;

/// <summary>What the web view's Blazor manager is handed besides its services and files.</summary>
internal static class Accessors
{
    /// <summary>
    /// The store of root components that the page's script may add; the app adds its one root (#app) from
    /// .NET, so the store starts empty and is shared by the app's one web view.
    /// </summary>
    public static JSComponentConfigurationStore Blazor { get; } = new();
}
