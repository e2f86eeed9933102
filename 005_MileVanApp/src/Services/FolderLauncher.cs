namespace MileVan.App.Services;

/// <summary>Opens the selected project folder in whatever native app macOS maps to it, usually Finder.</summary>
public static class FolderLauncher
{
    public static async Task<bool> OpenAsync(string folder)
    {
        try
        {
            // Creating the folder first lets a missing folder open empty instead of failing.
            Directory.CreateDirectory(folder);
            return await DesktopPlatform.OpenFileAsync(folder);
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile("Open folder failed: " + ex.Message);
            return false;
        }
    }
}
