/*
 * A Blazor dialog where the user picks at least two models from non-native lanes and a judge, then
 * hands that set to the parent through OnStart. OpenAsync fills the selection from remembered
 * preferences and tops it up to two with default lane picks. It then opens the dialog through JS
 * interop and starts background catalog loads. Each load runs off the render thread and returns
 * through InvokeAsync, where a generation counter drops results from an earlier open. RunAsync
 * checks Problem again, saves the choices, closes the dialog, and only then raises OnStart.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.App.Services;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Review;
using SydeTor.Coding.Routing;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Shared;

public partial class ModelCompareDialog : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppState App { get; set; } = null!;
    [Parameter] public EventCallback<ModelCompareStart> OnStart { get; set; }
    [Parameter] public IReadOnlyList<CodingLane> Lanes { get; set; } = Array.Empty<CodingLane>();
    /// <summary>Why a comparison cannot start now (shown, and the start held), or null.</summary>
    [Parameter] public string? StartBlockedReason { get; set; }
    private string _question = "";
    private string _search = "";
    private string _judgeKey = "";
    private readonly List<ModelPanelPick> _selected = new();
    private readonly Dictionary<string, IReadOnlyList<string>> _catalog =
        new(StringComparer.OrdinalIgnoreCase);
    private ElementReference _dialog;
    /// <summary>
    /// _loading counts catalog fetches still pending for the current open. _generation rises on
    /// each LoadCatalogs call so callbacks from older calls can be recognised.
    /// </summary>
    private int _loading, _generation;
    private bool _disposed;
    private CancellationTokenSource? _loads;
    private IReadOnlyList<CodingLane> ApiLanes =>
        Lanes.Where(l => !l.IsNative).ToList();
    private int CatalogCount => _catalog.Values.Sum(m => m.Count);
    /// <summary>
    /// Checks run in order and the first failure wins, with the parent's StartBlockedReason ahead
    /// of all. For example, a written prompt with one model selected yields "Pick at least two
    /// models."
    /// </summary>
    private string? Problem => StartBlockedReason ?? (string.IsNullOrWhiteSpace(_question) ? "Write the prompt every model should answer."
        : _selected.Count < 2 ? "Pick at least two models."
        : JudgePick is null ? "Choose a judge."
        : null);
    private ModelPanelPick? JudgePick
    {
        get
        {
            var pick = ModelPanelPick.Parse(_judgeKey);
            // A pick without a specific model, such as a bare lane, does not count as a judge, so
            // Problem keeps asking for one.
            return pick is { Model: not null } ? pick : null;
        }
    }

    public async Task OpenAsync(string question)
    {
        var prefs = App.Preferences.Current;
        var lanes = ApiLanes;
        _question = question;
        _search = "";
        _selected.Clear();
        // Remembered models come first, kept only if they are still available among the current
        // lanes.
        _selected.AddRange(ModelCompareChoices.Available(prefs.LastCompareModels, lanes));
        foreach (var lane in lanes)
        {
            // This tops the selection up to two. With one remembered model and three lanes, the
            // first lane's default pick is added unless it matches the remembered one, and the
            // loop stops at two.
            if (_selected.Count >= 2)
                break;

            var pick = ModelCompareChoices.Pick(lane);
            if (!IsSelected(pick))
                _selected.Add(pick);
        }

        // The judge is stored as its string key so JudgePick can parse it back. A saved judge no
        // longer available leaves it empty.
        _judgeKey = prefs.CompareJudge is { } saved
            ? ModelCompareChoices.Available([saved], lanes).FirstOrDefault()?.ToString() ?? ""
            : "";
        StateHasChanged();
        await JS.InvokeVoidAsync("milevan.openDialog", _dialog);
        // Not awaited, so the dialog is usable while catalogs load.
        LoadCatalogs(lanes);
    }

    private Task CloseAsync() => JS.InvokeVoidAsync("milevan.closeDialog", _dialog).AsTask();

    private void OnClosed() => _loads?.Cancel();

    private async Task RunAsync()
    {
        // The pattern check also binds a non-null judge for the calls below.
        if (Problem is not null || JudgePick is not { } judge)
            return;

        // The list is copied so later toggles cannot change what is saved and sent.
        var models = _selected.ToList();
        App.Preferences.Update(p => ModelCompareChoices.Remember(p, models, judge));
        await CloseAsync();
        await OnStart.InvokeAsync(new ModelCompareStart(_question.Trim(), models, judge));
    }

    private void LoadCatalogs(IReadOnlyList<CodingLane> lanes)
    {
        _loads?.Cancel();
        // Any earlier batch is cancelled first, and the new one times out after 30 seconds.
        _loads = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = _loads.Token;
        var generation = ++_generation;
        _loading = 0;
        var host = App.Workspace;
        if (host is null)
            return;

        // Lanes already in the cache are skipped, so each lane's catalog is fetched once per
        // dialog instance.
        foreach (var lane in lanes.Where(l => !_catalog.ContainsKey(l.Name)))
        {
            _loading++;
            _ = Task.Run(async () =>
            {
                IReadOnlyList<string> models;
                try
                {
                    using var scope = host.Services.CreateScope();
                    var catalog = scope.ServiceProvider
                        .GetRequiredService<CodingModelCatalog>();
                    var result = await catalog.GetCatalogAsync(lane, token);
                    models = result.Models;
                }
                catch (Exception)
                {
                    models = Array.Empty<string>();
                }

                await InvokeAsync(() =>
                {
                    // Results arriving after disposal, or from a superseded batch, are dropped.
                    if (_disposed || generation != _generation)
                        return;
                    _loading = Math.Max(0, _loading - 1);
                    if (models.Count > 0)
                        _catalog[lane.Name] = models;
                    StateHasChanged();
                });
            });
        }
    }

    private IReadOnlyList<ModelPanelPick> RecentOptions() =>
        ModelCompareChoices.Available(App.Preferences.Current.RecentCompareModels, ApiLanes);

    private IReadOnlyList<ModelPanelPick> LaneOptions() =>
        ApiLanes.Select(l => ModelCompareChoices.Pick(l)).ToList();

    private IReadOnlyList<ModelPanelPick> SearchOptions()
    {
        var needle = _search.Trim();
        // Order matters: recent picks, then lane defaults, then catalog models, so the earlier
        // entry wins when duplicates are removed below.
        var all = RecentOptions()
            .Concat(LaneOptions())
            .Concat(ApiLanes.SelectMany(l => _catalog.GetValueOrDefault(l.Name, [])
                .Select(m => ModelCompareChoices.Pick(l, m))));
        var shown = new List<ModelPanelPick>();
        foreach (var pick in all)
        {
            // An empty search matches everything because Contains("") is true. Results are
            // deduplicated with Same and capped at 60.
            if (((pick.Model ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase)
                || pick.Lane.Contains(needle, StringComparison.OrdinalIgnoreCase))
                && !shown.Any(m => ModelCompareChoices.Same(m, pick)))
            {
                shown.Add(pick);
                if (shown.Count >= 60)
                    break;
            }
        }
        return shown;
    }

    private IEnumerable<(string Label, IReadOnlyList<ModelPanelPick> Items)> JudgeGroups()
    {
        // The "Last judge" group appears only while the saved judge is still available.
        if (App.Preferences.Current.CompareJudge is { } saved
            && ModelCompareChoices.Available([saved], ApiLanes) is { Count: > 0 } remembered)
            yield return ("Last judge", remembered);
        yield return ("Recent", RecentOptions());
        yield return ("Being compared", _selected.ToList());
        yield return ("Your lanes", LaneOptions());
    }

    private bool IsSelected(ModelPanelPick pick) =>
        _selected.Any(s => ModelCompareChoices.Same(s, pick));

    private void Toggle(ModelPanelPick pick)
    {
        var i = _selected.FindIndex(s => ModelCompareChoices.Same(s, pick));
        if (i >= 0)
            _selected.RemoveAt(i);
        else
            _selected.Add(pick);
    }

    public void Dispose()
    {
        // The flag is set before cancelling, so in-flight callbacks see it and skip rendering.
        _disposed = true;
        _loads?.Cancel();
        _loads?.Dispose();
    }
}
