/*
 * Lets the user close the project, open a picked folder or a recent repository, and go back to "/"
 * after each success; it rerenders on State.Changed until disposed.
 */
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;

namespace MileVan.App.Components.Shared;

public partial class RepositoryPicker : IDisposable
{
  bool _showRecent;
  List<string> _recent = [];

  protected override void OnInitialized()
  {
    State.Changed += OnChanged;
  }

  /// <summary>
  /// InvokeAsync runs the rerender on the renderer's context, so the event may be raised from any
  /// thread.
  /// </summary>
  void OnChanged() => InvokeAsync(StateHasChanged);

  async Task CloseAsync()
  {
    _showRecent = false;
    await State.CloseProjectAsync();
    Nav.NavigateTo("/");
  }

  async Task OpenAsync()
  {
    _showRecent = false;
    if (await Opener.PickAndOpenAsync()) Nav.NavigateTo("/");
  }

  async Task OpenRecentAsync(string path)
  {
    _showRecent = false;
    if (await Opener.OpenAsync(path)) Nav.NavigateTo("/");
  }

  async Task ToggleRecentAsync()
  {
    _showRecent = !_showRecent;
    if (!_showRecent) return;
    // This only reloads when the list opens, and it drops entries whose directory no longer
    // exists.
    _recent = await Task.Run(async () =>
      (await State.Sessions.RecentRepositoriesAsync()).Where(Directory.Exists).ToList());
  }

  public void Dispose()
  {
    State.Changed -= OnChanged;
  }
}
