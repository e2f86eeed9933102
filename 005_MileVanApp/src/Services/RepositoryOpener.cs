/*
 * Opens a repository as the workspace, either from a folder the user picks, starting at the
 * current root, or from a given path.
 */
using MileVan.App.Services;

namespace MileVan.App.Services;

/// <summary>Repository picker and open flow.</summary>
public sealed class RepositoryOpener
{
    private IFolderPickerService _picker;
    private AppState _state;

    public RepositoryOpener(IFolderPickerService picker, AppState state)
    {
        _picker = picker;
        _state = state;
    }

    /// <summary>
    /// A null or blank pick returns false without touching the workspace. Otherwise the result is
    /// whatever OpenWorkspaceAsync reports.
    /// </summary>
    public async Task<bool> PickAndOpenAsync()
    {
        var folder = await _picker.PickFolderAsync(new FolderPickerRequest("Open a repository", _state.RepositoryRoot));
        return !string.IsNullOrWhiteSpace(folder) && await _state.OpenWorkspaceAsync(folder);
    }

    public Task<bool> OpenAsync(string path)
        => _state.OpenWorkspaceAsync(path);
}
