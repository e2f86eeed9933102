/*
 * Opens a repository as the workspace through AppState, either from a path it is given or from a
 * folder chosen in the picker, whose dialog starts at the current repository root.
 */
using MileVan.Hosting;

namespace MileVan.App.Services;

public sealed class RepositoryOpener(IFolderPickerService picker, AppState state)
{
    private readonly IFolderPickerService _picker = picker;
    private readonly AppState _state = state;

    // An empty selection reports false unchanged.
    public async Task<bool> PickAndOpenAsync()
    {
        var path = await _picker.PickFolderAsync(new("Open a repository", _state.RepositoryRoot));
        // A whitespace-only path counts as empty, and because of the short-circuit
        // OpenWorkspaceAsync is not called for it.
        return !string.IsNullOrWhiteSpace(path) && await _state.OpenWorkspaceAsync(path);
    }

    public Task<bool> OpenAsync(string path) => _state.OpenWorkspaceAsync(path);
}
