using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Chat.Components;
using SydeTor.Coding.History;

namespace MileVan.App.Components.Pages;

/// <summary>
/// Every saved conversation across every repository, and a "what did I do this week" summary.
/// </summary>
public partial class History : IDisposable
{
    /// <summary>One of the periods offered by the selector. The last one means "let the person type it".</summary>
    private sealed record PeriodPreset(string Value, string Label);

    private static readonly PeriodPreset[] PeriodPresets =
    [
        new("today", "Today"),
        new("yesterday", "Yesterday"),
        new("this week", "This week"),
        new("past week", "Past 7 days"),
        new("last week", "Last week"),
        new("this month", "This month"),
        new("past month", "Past 30 days"),
        new("last month", "Last month"),
        new("all time", "All time"),
        new(CustomPeriod, "Custom…"),
    ];

    private const string CustomPeriod = "custom";

    private IReadOnlyList<HistorySessionDocument> _documents = [];
    private IReadOnlyList<HistorySearchResult> _results = [];
    private string _query = "";
    private bool _includeResponses;
    private string _project = "";
    private bool _byProject;
    private bool _loading = true;
    private string? _error;

    /// <summary>0 when idle, 1 while a refresh runs, 2 when another pass was asked for during one.</summary>
    private int _refreshState;
    private CancellationTokenSource? _debounce;

    /// <summary>The query as the URL carried it, so the page follows the URL rather than overriding it on render.</summary>
    private string? _appliedQueryParameter;
    private string? _appliedSummaryParameter;

    private string _periodChoice = "past week";
    private string _periodText = "";
    private bool _summarizing;
    private string? _summaryError;
    private WorkSummaryResult? _summary;

    private bool _disposed;

    /// <summary>Search words carried in the address bar.</summary>
    [SupplyParameterFromQuery(Name = "q")]
    public string? QueryParameter { get; set; }

    /// <summary>The summary is the answer to the question that brought the person here, so it runs itself.</summary>
    [SupplyParameterFromQuery(Name = "summary")]
    public string? SummaryParameter { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Project roots that differ only in case are counted as one project, and the name is taken
    /// from the first document seen.
    /// </summary>
    private IReadOnlyList<ProjectOption> Projects =>
        _documents.GroupBy(d => d.Project, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProjectOption(g.Key, g.First().ProjectName))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private sealed record ProjectOption(string Root, string Name);

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnStateChanged;
        await RefreshAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A question carried in the address bar is how another page sends the person's own words
        // here, so it is asked as typed.
        if (!string.Equals(_appliedQueryParameter, QueryParameter, StringComparison.Ordinal))
        {
            _appliedQueryParameter = QueryParameter;

            if (!string.IsNullOrWhiteSpace(QueryParameter))
            {
                _query = QueryParameter.Trim();
                ApplySearch();
            }
        }

        // The words from the address bar are offered as a summary only once, the first time this
        // value arrives. Asking every render would re-run the request whenever anything else changed.
        if (!string.Equals(_appliedSummaryParameter, SummaryParameter, StringComparison.Ordinal))
        {
            _appliedSummaryParameter = SummaryParameter;

            if (!string.IsNullOrWhiteSpace(SummaryParameter))
            {
                var words = SummaryParameter.Trim();
                // The custom entry is excluded, so the word "custom" in the address is read as
                // typed text and not as the custom choice.
                var preset = PeriodPresets.FirstOrDefault(p =>
                    p.Value != CustomPeriod && string.Equals(p.Value, words, StringComparison.OrdinalIgnoreCase));

                _periodChoice = preset?.Value ?? CustomPeriod;
                // A known preset clears the typed text, and any other words go to the custom box
                // so they can be seen and edited.
                _periodText = preset is null ? words : "";
                await SummarizeAsync();
            }
        }
    }

    /// <summary>
    /// State changes can come from any thread, so the refresh is moved onto the renderer. The task
    /// is discarded because RefreshAsync already catches and logs its own failures.
    /// </summary>
    private void OnStateChanged() => _ = InvokeAsync(RefreshAsync);

    /// <summary>
    /// Reads the files and answers whatever question is then in the box, and keeps doing so for as long
    /// as another pass was asked for while this one was running.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_disposed)
            return;

        // Only one pass runs at a time. A call that arrives during a pass turns the state from 1
        // to 2 and returns, and the running loop sees the 2 when it finishes and goes round again.
        // Many changes during one pass still cost only one more pass.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            do
            {
                // This is set back to 1 before reading, so a request that arrives during this pass
                // is the only thing that can make the loop condition see 2 again.
                Interlocked.Exchange(ref _refreshState, 1);

                _loading = true;
                StateHasChanged();

                try
                {
                    // A folder of sessions can be thousands of small files, and reading them all on
                    // the interface thread would stop every other page dead while it went.
                    _documents = await Task.Run(() => State.History.LoadAsync(HistoryScope.Everything));
                    _error = null;
                }
                catch (Exception error)
                {
                    _error = $"Could not read the saved sessions. {error.Message}";
                    DesktopHost.LogToFile($"History refresh failed: {error}");
                }

                _loading = false;
                ApplySearch();

                // A turn still writing its file is shown, but without its latest words. Reading the
                // folder again a second later gets them, so a session moves to the top on its own
                // instead of waiting for whoever happens to be looking at it.
                if (State.AnyTurnRunning)
                    await Task.Delay(TimeSpan.FromSeconds(1));
            } while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception error)
        {
            DesktopHost.LogToFile($"History refresh failed: {error.Message}");
            // The state is reset here as well. Without that, a throw would leave it at 1 or 2, and
            // every later refresh would return at once and the list would never update again.
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    private void ApplySearch()
    {
        var results = new HistorySearchOptions(_query)
        {
            IncludeResponses = _includeResponses,
            Project = _project.Length == 0 ? null : _project,
        };

        _results = ConversationSearch.Search(_documents, results);
        StateHasChanged();
    }

    private void OnQueryInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        // The source is captured in a local so the delayed search waits on its own token. After
        // the next keystroke, _debounce points at a newer source.
        var cts = _debounce = new CancellationTokenSource();

        // Wait for the person to stop typing, then search. Each keystroke cancels the wait before it,
        // so the last one pressed wins.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (_disposed)
                return;

            try
            {
                // ApplySearch calls StateHasChanged, which has to run on the renderer. This
                // continuation runs on the thread pool, so it is dispatched through InvokeAsync.
                await InvokeAsync(ApplySearch);
            }
            catch (ObjectDisposedException)
            {
                // Navigated away while the delay was running.
            }
        });
    }

    private void OnIncludeResponsesChanged(ChangeEventArgs e)
    {
        // The checkbox value may come as a bool or as its text, depending on how the event
        // arrives, so both forms are accepted.
        _includeResponses = e.Value is bool b ? b : string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        ApplySearch();
    }

    private void OnProjectChanged(ChangeEventArgs e)
    {
        _project = e.Value?.ToString() ?? "";
        ApplySearch();
    }

    /// <summary>
    /// No search is needed here. Groups is computed again on each render from the same results.
    /// </summary>
    private void SetGrouping(bool byProject) => _byProject = byProject;

    private IReadOnlyList<Group> Groups
    {
        get
        {
            if (_byProject)
            {
                return _results
                    .GroupBy(r => r.Session.Project, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Max(r => r.Session.LastActivityUtc))
                    .Select(g => new Group(g.First().Session.ProjectName, g.OrderByDescending(r => r.Session.LastActivityUtc).ToList()))
                    .ToList();
            }

            // Buckets are worked out in local time, so that "today" follows the person's clock
            // rather than UTC.
            var now = DateTime.Now;
            // Every bucket in HistoryRecency.Order is created in advance, so the indexer below
            // cannot miss for a label that Bucket returns. Empty buckets are dropped when the
            // groups are returned.
            var buckets = HistoryRecency.Order.ToDictionary(label => label, label => new Group(label, []), StringComparer.Ordinal);
            // Results are sorted newest first before they are bucketed, so each group keeps that
            // order without sorting again.
            foreach (var result in _results.OrderByDescending(r => r.Session.LastActivityUtc))
                buckets[HistoryRecency.Bucket(result.Session.LastActivityUtc.ToLocalTime(), now)].Items.Add(result);
            return HistoryRecency.Order.Select(label => buckets[label]).Where(g => g.Items.Count > 0).ToList();
        }
    }

    private sealed record Group(string Label, List<HistorySearchResult> Items);

    private static string FieldLabel(HistoryMatchField field) => field switch
    {
        HistoryMatchField.Title => "the title",
        HistoryMatchField.Request => "a request",
        HistoryMatchField.Response => "a reply",
        _ => "",
    };

    /// <summary>The preview with each word of the search highlighted, as plain markup rather than HTML.</summary>
    private IReadOnlyList<Segment> Highlight(string preview)
    {
        var terms = ConversationSearch.Terms(_query);
        // An empty query, or one made only of separators, gives no terms, and the preview is shown
        // as a single plain segment.
        if (terms.Count == 0 || preview.Length == 0)
            return [new Segment(preview, false)];

        var segments = new List<Segment>();
        var position = 0;
        while (position < preview.Length)
        {
            // Earliest match wins; at one position the longest word wins, so "api key" is one
            // highlight rather than "api" and " key".
            var at = -1;
            var length = 0;
            foreach (var term in terms)
            {
                var found = preview.IndexOf(term, position, StringComparison.OrdinalIgnoreCase);
                // For example, with terms "api" and "api key" both found at index 4, the longer
                // one is kept. A term found earlier replaces any later one, whatever its length.
                if (found >= 0 && (at < 0 || found < at || (found == at && term.Length > length)))
                {
                    at = found;
                    length = term.Length;
                }
            }

            if (at < 0)
            {
                segments.Add(new Segment(preview[position..], false));
                break;
            }

            if (at > position)
                segments.Add(new Segment(preview[position..at], false));

            segments.Add(new Segment(preview.Substring(at, length), true));
            // Scanning resumes after the whole highlight, so highlights never overlap. Every term
            // is at least one character, so the position always moves forward.
            position = at + length;
        }

        return segments;
    }

    private sealed record Segment(string Text, bool Hit);

    private void OnPeriodChoiceChanged(ChangeEventArgs e)
    {
        // Without a value, the choice falls back to the page's default period.
        _periodChoice = e.Value?.ToString() ?? "past week";

        if (_periodChoice != CustomPeriod)
            _periodText = "";
    }

    private Task OnPeriodKeyDown(KeyboardEventArgs e) => e.Key == "Enter" ? SummarizeAsync() : Task.CompletedTask;

    /// <summary>The words the summary is asked about: the named period, or what the person typed.</summary>
    private SummaryPeriod? CurrentPeriod() =>
        SummaryPeriod.TryParse(_periodChoice == CustomPeriod ? _periodText : _periodChoice, DateTime.Now, out var period) ? period : null;

    private async Task SummarizeAsync()
    {
        // This guard keeps a second click or Enter from starting another model call while one is
        // already running.
        if (_summarizing)
            return;

        var period = CurrentPeriod();
        if (period is null)
        {
            _summaryError = "Say the period in words, such as \"past week\", \"last month\", \"yesterday\", \"past 10 days\" or a date like 2026-10-01.";
            return;
        }

        _summaryError = null;
        _summarizing = true;
        StateHasChanged();

        var project = _project.Length == 0 ? null : _project;
        var lane = State.Preferences.Current.DefaultLane;
        // The summary service exists only when a repository is open. Without one, the activity
        // digest is built locally.
        var service = State.Workspace?.Services.GetService<WorkSummaryService>();

        try
        {
            // A written summary is a model call that can take a while, so it runs off the renderer
            // and the spinner stays up while it runs. Without a host yet it degrades to the digest,
            // which still names the sessions.
            _summary = await Task.Run(() => service is null
                ? GenerateDigestAsync(period, project)
                : service.SummarizeAsync(new WorkSummaryRequest(period, project, lane)));
        }
        catch (Exception error)
        {
            _summaryError = $"The summary could not be produced. {error.Message}";
            DesktopHost.LogToFile($"History summary failed: {error}");
        }
        finally
        {
            _summarizing = false;
            StateHasChanged();
        }

        async Task<WorkSummaryResult> GenerateDigestAsync(SummaryPeriod currentPeriod, string? currentProject)
        {
            // This is reached only when no repository is open. It loads only the period's scope,
            // not every session.
            var documents = await State.History!.LoadAsync(currentPeriod.ToScope(currentProject));
            var digest = WorkSummaryDigest.Build(documents, currentPeriod);

            return new WorkSummaryResult(
                Completed: true,
                Message: digest.IsEmpty ? null : "Open a repository to get a written summary from one of its models; this is the activity digest.",
                Summary: digest.IsEmpty ? $"No sessions had activity {currentPeriod.Label}{(currentProject is null ? "" : $" in {HistoryProjects.Name(currentProject)}")}." : digest.Text,
                PeriodLabel: currentPeriod.Label,
                SinceUtc: currentPeriod.SinceUtc,
                UntilUtc: currentPeriod.UntilUtc,
                SessionCount: digest.SessionCount,
                TurnCount: digest.TurnCount,
                Projects: digest.Projects,
                Lane: null,
                ModelWritten: false);
        }
    }

    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private async Task NewSessionAsync()
    {
        var session = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
    }

    public void Dispose()
    {
        // This is set first so that refreshes and searches already in flight stop at their
        // _disposed checks.
        _disposed = true;
        State.Changed -= OnStateChanged;
        // A pending debounced search is cancelled. A search already past its delay is stopped by
        // the _disposed check or by ObjectDisposedException.
        _debounce?.Cancel();
    }
}
