using AppKit;
using Foundation;
using SydeTor.RemoteControl;
using MileVan.App.Services;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>Native choose-folder dialog.</summary>
public sealed class MacFolderPickerService : IFolderPickerService
{
    public bool IsSupported => true;

    /// <summary>
    /// The panel runs through DesktopPlatform.InvokeAsync. Cancellation is checked only once,
    /// before the panel opens, so cancelling while the dialog is open has no effect.
    /// </summary>
    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default)
        => DesktopPlatform.InvokeAsync<string?>(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var panel = NSOpenPanel.OpenPanel;
            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.AllowsMultipleSelection = false;
            panel.CanCreateDirectories = true;
            panel.Prompt = "Choose";
            panel.Message = request.Title ?? "Choose a folder";
            if (!string.IsNullOrWhiteSpace(request.InitialDirectory))
            {
                // The initial directory is made absolute. If it does not exist, its parent is
                // tried once, so "/a/b/missing" becomes "/a/b". If neither exists, the panel opens
                // at its default location.
                var directory = Path.GetFullPath(request.InitialDirectory);
                if (!Directory.Exists(directory))
                    directory = Path.GetDirectoryName(directory);
                if (directory is not null && Directory.Exists(directory))
                    panel.DirectoryUrl = NSUrl.FromFilename(directory);
            }

            // 1 is NSModalResponseOK. Any other response, or a null URL, returns null.
            return panel.RunModal() == 1 ? panel.Url?.Path : null;
        });
}

/// <summary>
/// Posts work to the Cocoa main thread.
/// </summary>
public sealed class MacDesktopUiDispatcher : IDesktopUiDispatcher
{
    /// <summary>
    /// True only when the caller is on the Cocoa main thread.
    /// </summary>
    public bool CheckAccess => NSThread.IsMain;

    public void Post(Action action)
    {
        // Queues the action and returns at once, without waiting for it to run.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(action);
    }
}
