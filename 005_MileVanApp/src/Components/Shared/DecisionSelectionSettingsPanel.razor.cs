/*
 * Loads the automatic model-selection settings into editable fields and a list of candidate rows,
 * then writes them back. The user can change a row's route, which refreshes that row's model
 * choices from the catalog, or replace all rows with suggestions drawn from the open workspace's
 * lanes. Saving checks the endpoint for the chosen provider, stores any entered key in the vault,
 * persists a copy of the loaded settings with the edits and reloads them. Each operation reports
 * its outcome through `_status` instead of throwing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.App.Services;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Routing;
using SydeTor.Secrets;

namespace MileVan.App.Components.Shared;

public partial class DecisionSelectionSettingsPanel : ComponentBase
{
    [Inject] private AppState App { get; set; } = default!;
    /// <summary>
    /// Holds the last settings read, so that `SaveAsync` can copy it with `with` and keep any
    /// properties this panel does not edit.
    /// </summary>
    private DecisionSelectionSettings _loaded = new();
    private string _provider = "ollama";
    private string _endpoint = "http://127.0.0.1:11434/v1/systemone";
    private string _model = "nimble";
    private string _credential = "decision.service";
    /// <summary>
    /// The key is never loaded from storage and is cleared once it has been written to the vault.
    /// </summary>
    private string _key = "";
    private bool _enabled;
    private string? _status;
    private readonly List<Row> _rows = [];
    /// <summary>
    /// A new store is built from `App.Paths` on every access.
    /// </summary>
    private DecisionSettingsStore Store => new(App.Paths);

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // If the read throws, no field has been assigned yet, so the form keeps its current
            // values.
            _loaded = await Store.ReadAsync();
            _enabled = _loaded.Enabled;
            _provider = _loaded.Connection.Provider;
            _endpoint = _loaded.Connection.Endpoint;
            _model = _loaded.Connection.Model;
            // Ollama settings are saved with no credential name, so they load back with the
            // default name.
            _credential = _loaded.Connection.CredentialName ?? "decision.service";
            _rows.Clear();
            _rows.AddRange(_loaded.Candidates.Select(c => new Row
            {
                Id = c.Id,
                Route = c.Route,
                Model = c.Model,
                Description = c.Description
            }));
            // Clears any earlier message; `SaveAsync` sets its own message after this reload.
            _status = null;
        }
        catch
        {
            _status = "Could not load automatic selection settings. Existing settings have been preserved.";
        }
    }

    private async Task ChangeRouteAsync(Row row, string route)
    {
        row.Route = route;
        var host = App.Workspace;
        // The route is kept even when no lane matches; `Model` and `Models` then stay unchanged.
        var lane = host?.Lanes.FirstOrDefault(l => l.Name == route);
        if (lane is null) return;
        row.Model = lane.Model;
        // The catalog is queried off the calling context in its own DI scope. If the query fails,
        // `Models` keeps its old list while `Model` already holds the lane's default.
        try { row.Models = await Task.Run(async () =>
        {
            using var scope = host!.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<CodingModelCatalog>().GetModelsAsync(lane);
        }); } catch { _status = "Could not load the catalog. You can enter a supported model ID."; }
    }

    private async Task SaveAsync()
    {
        try
        {
            if (_provider == "ollama")
            {
                if (!Uri.TryCreate(_endpoint, UriKind.Absolute, out var local) || !local.IsLoopback)
                    throw new InvalidOperationException("Local Ollama requires a loopback endpoint.");
            }
            if (_provider == "system-one")
            {
                // Only `system-one` requires HTTPS; any other provider value skips both endpoint
                // checks.
                if (!Uri.TryCreate(_endpoint, UriKind.Absolute, out var remote) || remote.Scheme != "https")
                    throw new InvalidOperationException("Use an HTTPS endpoint for a remote service.");
            }
            // A blank key leaves whatever is already stored under the credential name untouched.
            if (!string.IsNullOrWhiteSpace(_key))
            {
                if (string.IsNullOrWhiteSpace(_credential)) throw new InvalidOperationException("Enter a credential name.");
                await App.Vault.SetAsync(new SecretWriteRequest { Name = _credential.Trim(), Value = _key, Kind = "api-key" });
                // The key is cleared only after the vault write succeeds. If the later save fails,
                // the key is already in the vault.
                _key = "";
            }
            var settings = _loaded with
            {
                Enabled = _enabled,
                Connection = new DecisionConnection
                {
                    Provider = _provider,
                    Endpoint = _endpoint.Trim(),
                    Model = _model.Trim(),
                    CredentialName = _provider == "ollama" ? null : _credential.Trim()
                },
                Candidates = _rows.Select(r => new ModelDecisionCandidate(r.Id, r.Route, r.Model.Trim(), r.Description.Trim())).ToArray()
            };
            await Store.SaveAsync(settings);
            // Reloading makes the form show what was actually stored.
            await LoadAsync();
            _status = "Saved. Applies to the next eligible prompt; no restart needed.";
        }
        catch (InvalidOperationException e)
        {
            // Validation messages are shown as written; other failures get the generic message
            // below.
            _status = e.Message;
        }
        catch
        {
            _status = "Could not save automatic selection settings.";
        }
    }

    private async Task SuggestAsync()
    {
        var host = App.Workspace;
        if (host is null) { _status = "Open a repository to discover model choices."; return; }
        _status = "Reading model catalogs…";
        try
        {
            // The 30 seconds covers the whole discovery. Cancellation surfaces as an exception and
            // is handled by the catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var candidates = await Task.Run(async () =>
            {
                using var scope = host.Services.CreateScope();
                return await CodingDecisionCandidates.SuggestAsync(
                    host.Lanes,
                    scope.ServiceProvider.GetRequiredService<CodingModelCatalog>(),
                    scope.ServiceProvider.GetServices<SydeTor.Coding.Routing.INativeLaneRunner>(),
                    timeout.Token);
            });
            // An empty result leaves the existing rows in place.
            if (candidates.Count == 0)
            {
                _status = "No suggestions are available. Add choices using your provider's model catalog.";
                return;
            }
            _rows.Clear();
            _rows.AddRange(candidates.Select(c => new Row
            {
                Id = c.Id,
                Route = c.Route,
                Model = c.Model,
                Description = c.Description
            }));
            _status = "Review these descriptions and save. Suggestions use provider metadata; they are not task benchmarks.";
        }
        catch
        {
            _status = "Catalog discovery did not finish. Existing choices have been preserved.";
        }
    }

    private sealed class Row
    {
        /// <summary>
        /// New rows get a 32-character hex id without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Route { get; set; } = "";
        public string Model { get; set; } = "";
        public string Description { get; set; } = "";
        public IReadOnlyList<string> Models { get; set; } = [];
    }
}
