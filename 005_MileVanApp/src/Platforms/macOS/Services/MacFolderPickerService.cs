using AppKit;
using Foundation;
using MileVan.App.Services;

namespace MileVan.App.Platforms.macOS.Services;

/// <summary>
/// Presents a native AppKit directory picker on the platform UI thread
/// and returns the selected directory path, or <c>null</c> when the user
/// cancels. The panel is configured for directories only; multi-select is
/// explicitly disabled.
/// </summary>
public sealed class MacFolderPickerService : IFolderPickerService
{
    public bool IsSupported => true;

    public Task<string?> PickFolderAsync(
        FolderPickerRequest request,
        CancellationToken ct = default)
        => DesktopPlatform.InvokeAsync(() =>
        {
            // Cancellation is only observed before the panel opens; once RunModal starts, the
            // token has no effect until the user closes it.
            ct.ThrowIfCancellationRequested();

            // The panel is created inside the UI-thread callback because AppKit objects must be
            // used on the main thread.
            using var panel = NSOpenPanel.OpenPanel;

            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.AllowsMultipleSelection = false;
            panel.CanCreateDirectories = true;
            panel.Prompt = "Choose";
            panel.Message = request.Title ?? "Choose a folder";

            if (!string.IsNullOrWhiteSpace(request.InitialDirectory))
            {
                var dir = Path.GetFullPath(request.InitialDirectory);

                // Accept both directories and files: step up to the containing
                // folder when the caller supplies a file path.
                if (!Directory.Exists(dir))
                {
                    // A path that names neither a directory nor anything existing falls back to
                    // its parent; a missing parent leaves the panel at its default location.
                    dir = Path.GetDirectoryName(dir);
                }

                if (dir is not null && Directory.Exists(dir))
                {
                    panel.DirectoryUrl = NSUrl.FromFilename(dir);
                }
            }

            var response = panel.RunModal();
            // Any response other than OK, including cancel, yields null.
            return response == (int)NSModalResponse.OK
                ? panel.Url?.Path
                : null;
        });
}
