/*
 * Shows every saved conversation as a searchable list and turns a chosen period into a work
 * summary, drawing the whole page by hand in BuildRenderTree. All session documents are loaded
 * through AppState.History into _documents, on start and again whenever AppState raises Changed.
 * Refreshes that arrive while a load runs are folded into that run through _refreshState.
 * ApplySearch filters _documents into _results using the query, project and include-responses
 * settings; Groups then buckets the results by recency or by project, and Highlight marks the
 * query terms in each preview. SummarizeAsync is separate: it parses the period and asks the open
 * workspace's WorkSummaryService for a summary, or builds a local activity digest when that
 * service is not available.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Chat.Components;
using SydeTor.Coding.History;

namespace MileVan.App.Components.Pages;

/// <summary>
/// Every conversation, in one place. Search a word or phrase across the titles and
/// messages of every repository and folder, narrow it by project or recency, or turn a
/// period into a written summary of the work. Each hit opens the conversation itself.
/// </summary>
[Route("/history")]
public class History : ComponentBase, IDisposable
{
    /// <summary>
    /// Sentinel dropdown value meaning that the free-text box supplies the period instead of a
    /// preset; it is excluded when a deep link's text is matched against the presets.
    /// </summary>
    private const string CustomPeriod = "custom";

    /// <summary>
    /// The array order is the dropdown order. Value is the text handed to SummaryPeriod.TryParse,
    /// and Label is what the option shows.
    /// </summary>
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

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AppState State { get; set; } = default!;

    /// <summary>A deep link's starting words, e.g. <see href="/history?q=release note"/>.</summary>
    [SupplyParameterFromQuery(Name = "q")]
    public string? QueryParameter { get; set; }

    /// <summary>
    /// A deep link that asks for a summary at once, e.g. <see href="/history?summary=past week"/>.
    /// </summary>
    [SupplyParameterFromQuery(Name = "summary")]
    public string? SummaryParameter { get; set; }

    /// <summary>
    /// _documents holds the full loaded set and is replaced whole on each successful refresh;
    /// _results is the filtered subset that is rendered. Both start empty so that counts and
    /// Projects work before the first load.
    /// </summary>
    private IReadOnlyList<HistorySessionDocument> _documents = Array.Empty<HistorySessionDocument>();
    private IReadOnlyList<HistorySearchResult> _results = Array.Empty<HistorySearchResult>();

    /// <summary>
    /// An empty string means no filter; _project is passed on as null when empty, both to the
    /// search and to the summary.
    /// </summary>
    private string _query = "";
    private string _project = "";
    private bool _includeResponses;

    // The period dropdown's state. There is deliberately no separate always-visible box:
    // "Past 7 days" is a word too, so a box appears only when Custom is chosen.
    private string _periodChoice = "past week";
    /// <summary>
    /// Read only while _periodChoice is CustomPeriod, and cleared whenever a preset is chosen.
    /// </summary>
    private string _periodText = "";

    /// <summary>
    /// Starts true so the first render shows the reading spinner rather than the "No sessions yet"
    /// notice.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    // 0 idle, 1 refreshing, 2 refreshing with another pass asked for.
    private int _refreshState;

    /// <summary>
    /// Guards SummarizeAsync against running twice and disables the Summarize button while a
    /// summary is being produced.
    /// </summary>
    private bool _summarizing;
    private string? _summaryError;
    private WorkSummaryResult? _summary;

    /// <summary>
    /// Set by Dispose and checked by RefreshAsync and the debounce task, so neither does work after
    /// the page is gone.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Subscribes before the first load, so a change raised during that load queues one more
    /// refresh pass instead of being missed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnStateChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// Each query parameter is applied only when its value differs from the one applied last, so a
    /// re-render with the same link does not overwrite what the user typed or start another
    /// summary. A parameter that becomes empty is recorded but leaves the current state alone.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!string.Equals(_appliedQueryParameter, QueryParameter, StringComparison.Ordinal))
        {
            _appliedQueryParameter = QueryParameter;
            if (!string.IsNullOrWhiteSpace(QueryParameter))
            {
                // Blazor awaits OnInitializedAsync before calling this method on first render, so
                // this search runs over documents that are already loaded.
                _query = QueryParameter.Trim();
                ApplySearch();
            }
        }

        if (!string.Equals(_appliedSummaryParameter, SummaryParameter, StringComparison.Ordinal))
        {
            _appliedSummaryParameter = SummaryParameter;
            if (!string.IsNullOrWhiteSpace(SummaryParameter))
            {
                // A preset when it is recognisable, otherwise it goes in the box as the user wrote it.
                var text = SummaryParameter.Trim();
                // Example: summary=Past Week matches the "past week" preset case-insensitively,
                // giving that choice and an empty box; summary=past 10 days matches nothing, so
                // the choice becomes Custom with "past 10 days" in the box.
                var preset = PeriodPresets.FirstOrDefault(
                    p => p.Value != CustomPeriod && string.Equals(p.Value, text, StringComparison.OrdinalIgnoreCase));
                _periodChoice = preset?.Value ?? CustomPeriod;
                _periodText = preset is null ? text : "";
                await SummarizeAsync();
            }
        }
    }

    private string? _appliedQueryParameter;
    private string? _appliedSummaryParameter;

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the refresh is marshalled with
    /// InvokeAsync. The task is discarded so the code raising the event is not held up.
    /// </summary>
    private void OnStateChanged() => _ = InvokeAsync(RefreshAsync);

    /// <summary>
    /// Reloads every session document and re-applies the current search. Concurrent calls never
    /// start a second load; they only ask the running one to go round again.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }

        // A refresh asked for while one runs becomes one more pass of the running one.
        if (Interlocked.CompareExchange(ref _refreshState, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _refreshState, 2);
            return;
        }

        try
        {
            do
            {
                // Reset to 1 at the start of each pass, so only requests that arrive during this
                // pass set 2 again and cause another pass.
                Interlocked.Exchange(ref _refreshState, 1);
                _loading = true;
                StateHasChanged();
                try
                {
                    // Reading every file off the renderer's sync context would stall the UI on a
                    // large history; the search over the loaded documents is cheap.
                    _documents = await Task.Run(() => State.History.LoadAsync(HistoryScope.Everything));
                    _error = null;
                }
                catch (Exception exception)
                {
                    // _documents keeps its last value, but while _error is set the sessions card
                    // shows this notice in place of the list, until a later pass succeeds.
                    _error = "Could not read the saved sessions. " + exception.Message;
                    DesktopHost.LogToFile($"History refresh failed: {exception}");
                }

                _loading = false;
                // Re-runs the current filters over the new documents; this also renders the page.
                ApplySearch();

                // While anything is still generating, space out the refreshes its changes ask for.
                if (State.AnyTurnRunning)
                {
                    // The delay happens while the state is still 1 or 2, so every change raised
                    // during it folds into at most one more pass. While a turn runs, that limits
                    // reloads to about one a second.
                    await Task.Delay(1000);
                }
            }
            while (Interlocked.CompareExchange(ref _refreshState, 0, 1) == 2);
        }
        catch (Exception exception)
        {
            // Load failures are handled inside the pass; this covers anything else. It releases
            // the state so that later refreshes are not shut out for good.
            DesktopHost.LogToFile("History refresh failed: " + exception.Message);
            Interlocked.Exchange(ref _refreshState, 0);
        }
    }

    /// <summary>
    /// Synchronous and ends with StateHasChanged, so it must run on the renderer's context;
    /// background callers reach it through InvokeAsync.
    /// </summary>
    private void ApplySearch()
    {
        var options = new HistorySearchOptions(_query)
        {
            IncludeResponses = _includeResponses,
            Project = _project.Length == 0 ? null : _project,
        };
        _results = ConversationSearch.Search(_documents, options);
        StateHasChanged();
    }

    /// <summary>
    /// The cancellation source of the most recent pending keystroke delay; each new keystroke
    /// cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// _query is updated at once, so the input and the highlighting follow the typing. The search
    /// itself runs only after 200 ms pass with no further keystroke.
    /// </summary>
    private void OnQueryInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        // The token is captured in a local, so each task checks its own cancellation and not that
        // of a later keystroke.
        var cts = _debounce = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // Typing should not re-run the search over every transcript per keystroke.
                await Task.Delay(200, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (_disposed)
            {
                return;
            }

            try
            {
                // The component can be torn down between the _disposed check and this call; the
                // resulting exception is ignored.
                await InvokeAsync(ApplySearch);
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    private void OnIncludeResponsesChanged(ChangeEventArgs e)
    {
        // The checkbox value may arrive as the boolean true or as the string "true"; both count as
        // checked.
        _includeResponses = e.Value is true || string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        ApplySearch();
    }

    /// <summary>
    /// Both project dropdowns, the summary one and the sessions one, share this field, so choosing
    /// in either changes the filter for both cards.
    /// </summary>
    private void OnProjectChanged(ChangeEventArgs e)
    {
        _project = e.Value?.ToString() ?? "";
        ApplySearch();
    }

    /// <summary>
    /// Built from all loaded documents rather than the results, so the option list does not shrink
    /// while a search is active. Roots that differ only in case become one option, and the options
    /// are sorted by display name. The list is recomputed on every access.
    /// </summary>
    private IReadOnlyList<ProjectOption> Projects =>
        _documents
            .GroupBy(d => d.Project, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProjectOption(g.Key, State.ProjectName(g.Key)))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Switched by the two grouping buttons; the event callback re-renders the page.
    /// </summary>
    private bool _byProject;

    private void SetGrouping(bool byProject) => _byProject = byProject;

    /// <summary>
    /// In project mode, groups are ordered by their newest session and the items inside them newest
    /// first. Otherwise results go into the recency labels of HistoryRecency.Order, and empty
    /// labels are dropped.
    /// </summary>
    private IReadOnlyList<Group> Groups
    {
        get
        {
            if (_byProject)
            {
                return _results
                    .GroupBy(r => r.Session.Project, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Max(r => r.Session.LastActivityUtc))
                    .Select(g => new Group(State.ProjectName(g.Key), g.OrderByDescending(r => r.Session.LastActivityUtc).ToList()))
                    .ToList();
            }

            // Local time is used, and LastActivityUtc is converted to local time before bucketing,
            // so day boundaries follow the user's clock.
            var now = DateTime.Now;
            // One empty group is created per label so results can be added by label, and the
            // output keeps the order of HistoryRecency.Order.
            var buckets = HistoryRecency.Order.ToDictionary(label => label, label => new Group(label, []), StringComparer.Ordinal);
            // Results are visited newest first, so each bucket's items end up newest first as
            // well.
            foreach (var result in _results.OrderByDescending(r => r.Session.LastActivityUtc))
            {
                buckets[HistoryRecency.Bucket(result.Session.LastActivityUtc.ToLocalTime(), now)].Items.Add(result);
            }

            return HistoryRecency.Order.Select(label => buckets[label]).Where(g => g.Items.Count > 0).ToList();
        }
    }

    /// <summary>
    /// Gives the phrase that follows "matched in "; any other field yields an empty string.
    /// </summary>
    private static string FieldLabel(HistoryMatchField field) => field switch
    {
        HistoryMatchField.Title => "the title",
        HistoryMatchField.Request => "a request",
        HistoryMatchField.Response => "a reply",
        _ => "",
    };

    /// <summary>
    /// Splits a preview into plain and hit segments so the markup escapes everything and only
    /// the matched words become <c>&lt;mark&gt;</c> elements.
    /// </summary>
    private IReadOnlyList<Segment> Highlight(string preview)
    {
        // The terms come from the current query. With no terms or an empty preview, the whole
        // preview is returned as one plain segment.
        var terms = ConversationSearch.Terms(_query);
        if (terms.Count == 0 || preview.Length == 0)
        {
            return [new Segment(preview, false)];
        }

        var segments = new List<Segment>();
        var index = 0;
        // Example: preview "Fix release notes" with terms "release" and "release notes". Both are
        // found at 4 and the longer one wins, giving plain "Fix " and then the hit "release
        // notes".
        while (index < preview.Length)
        {
            // The term that starts earliest wins; on a tie the longer one, so a longer phrase
            // containing a shorter term highlights whole.
            var found = -1;
            var length = 0;
            foreach (var term in terms)
            {
                // Matching is case-insensitive, but the hit text is cut from the preview itself,
                // so its original casing is shown.
                var at = preview.IndexOf(term, index, StringComparison.OrdinalIgnoreCase);
                if (at >= 0 && (found < 0 || at < found || (at == found && term.Length > length)))
                {
                    found = at;
                    length = term.Length;
                }
            }

            if (found < 0)
            {
                segments.Add(new Segment(preview[index..], false));
                break;
            }

            if (found > index)
            {
                segments.Add(new Segment(preview[index..found], false));
            }

            // The index moves past the whole hit, so overlapping matches are never marked twice.
            segments.Add(new Segment(preview.Substring(found, length), true));
            index = found + length;
        }

        return segments;
    }

    /// <summary>
    /// Only records the choice; a summary starts from the button or from Enter. A null value falls
    /// back to the default "past week".
    /// </summary>
    private void OnPeriodChoiceChanged(ChangeEventArgs e)
    {
        _periodChoice = e.Value?.ToString() ?? "past week";
        if (_periodChoice != CustomPeriod)
        {
            _periodText = "";
        }
    }

    /// <summary>
    /// Enter in the custom box starts a summary, just as the button does.
    /// </summary>
    private async Task OnPeriodKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await SummarizeAsync();
        }
    }

    /// <summary>
    /// Parses the custom text or the preset value relative to the current local time. The result is
    /// null when the text cannot be parsed, for example an empty custom box.
    /// </summary>
    private SummaryPeriod? CurrentPeriod() =>
        SummaryPeriod.TryParse(_periodChoice == CustomPeriod ? _periodText : _periodChoice, DateTime.Now, out var period)
            ? period
            : null;

    /// <summary>
    /// An invalid period sets the error and returns before _summarizing is set. Otherwise a summary
    /// is produced off the renderer's context and stored in _summary; on failure the earlier
    /// summary stays in place next to the error.
    /// </summary>
    private async Task SummarizeAsync()
    {
        if (_summarizing)
        {
            return;
        }

        var period = CurrentPeriod();
        if (period is null)
        {
            _summaryError = "Say the period in words, such as \"past week\", \"last month\", \"yesterday\", "
                + "\"past 10 days\" or a date like 2026-10-01.";
            return;
        }

        _summaryError = null;
        _summarizing = true;
        StateHasChanged();

        // Uses the same project filter as the sessions list, plus the default lane from the user's
        // preferences.
        var project = _project.Length == 0 ? null : _project;
        var lane = State.Preferences.Current.DefaultLane;
        // The service is used only when a workspace is open and provides it; in every other case
        // DigestSummary builds a local digest.
        var service = State.Workspace?.Services.GetService<WorkSummaryService>();
        try
        {
            // Task.Run keeps loading and summarizing off the renderer's context; the assignment
            // after the await resumes on that context.
            _summary = await Task.Run(async () => service is null
                ? await DigestSummary(period, project)
                : await service.SummarizeAsync(new WorkSummaryRequest(period, project, lane)));
        }
        catch (Exception exception)
        {
            _summaryError = "The summary could not be produced. " + exception.Message;
            DesktopHost.LogToFile($"History summary failed: {exception}");
        }
        finally
        {
            // Runs on success and on failure alike, so the button is always enabled again.
            _summarizing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Loads only the sessions inside the period's scope, filtered by project when one is set, and
    /// turns them into a digest. When the digest is empty there is no message, and the text says
    /// that no sessions had activity, naming the project's display name when one was chosen.
    /// </summary>
    private async Task<WorkSummaryResult> DigestSummary(SummaryPeriod period, string? project)
    {
        var documents = await State.History.LoadAsync(period.ToScope(project));
        var digest = WorkSummaryDigest.Build(documents, period);
        return new WorkSummaryResult(
            true,
            digest.IsEmpty ? null : "Open a repository to get a written summary from one of its models; this is the activity digest.",
            digest.IsEmpty
                ? $"No sessions had activity {period.Label}" + (project is null ? "" : $" in {HistoryProjects.Name(project)}") + "."
                : digest.Text,
            period.Label,
            period.SinceUtc,
            period.UntilUtc,
            digest.SessionCount,
            digest.TurnCount,
            digest.Projects);
    }

    /// <summary>
    /// Upper-cases only the first character, using invariant rules; an empty string is returned
    /// unchanged. It is applied to the period label chip.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Starts a session through AppState and opens it. The button that calls this is rendered only
    /// while a workspace is open.
    /// </summary>
    private async Task NewSessionAsync()
    {
        var info = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(info.Id));
    }

    /// <summary>
    /// Unsubscribes so AppState stops calling into this component, and cancels any pending
    /// debounce; the _disposed flag stops refresh passes and debounce tasks that have already
    /// started.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        State.Changed -= OnStateChanged;
        _debounce?.Cancel();
    }

    /// <summary>
    /// The sequence numbers are fixed for each call site, which the renderer's diff relies on.
    /// Loops reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "History - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "sc-topbar");
        builder.AddMarkupContent(9, "<div><h1 class=\"sc-topbar__title\">History</h1>\n            <p class=\"sc-topbar__copy\">Every session across your repositories. Search what you asked (and what was answered), or get a summary of recent work.</p></div>");
        // The New session button exists only while a workspace is open.
        if (State.Workspace is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sc-topbar__actions");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "sc-btn sc-btn--primary");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSessionAsync));
            builder.AddContent(16, "New session");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n    ");

        // Summary card.
        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "sc-card");
        builder.AddMarkupContent(20, "<h2 class=\"sc-card__title\">Summary of your work</h2>\n        ");
        builder.AddMarkupContent(21, "<p class=\"sc-card__copy\">What was asked and done in a period, by project. Also available in a session as <span class=\"sc-kbd\">/summary past week</span>.</p>\n        ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sc-history__controls");

        // Both the select's value and each option's selected flag follow _periodChoice, so the
        // dropdown matches the state set from a deep link.
        builder.OpenElement(24, "select");
        builder.AddAttribute(25, "class", "sc-select");
        builder.AddAttribute(26, "aria-label", "Period");
        builder.AddAttribute(27, "value", _periodChoice);
        builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPeriodChoiceChanged));
        foreach (var preset in PeriodPresets)
        {
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", preset.Value);
            builder.AddAttribute(31, "selected", preset.Value == _periodChoice);
            builder.AddContent(32, preset.Label);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The custom box appears only for Custom. Typing updates _periodText on each keystroke
        // without starting a summary.
        if (_periodChoice == CustomPeriod)
        {
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "class", "sc-input");
            builder.AddAttribute(35, "aria-label", "Custom period");
            builder.AddAttribute(36, "placeholder", "e.g. past 10 days, last month, 2026-10-01 2026-10-07");
            builder.AddAttribute(37, "value", _periodText);
            builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _periodText = e.Value?.ToString() ?? string.Empty));
            builder.AddAttribute(39, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPeriodKeyDown));
            builder.CloseElement();
        }

        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "class", "sc-select");
        builder.AddAttribute(42, "aria-label", "Project");
        builder.AddAttribute(43, "value", _project);
        builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProjectChanged));
        builder.OpenElement(45, "option");
        builder.AddAttribute(46, "value");
        builder.AddContent(47, "All projects");
        builder.CloseElement();
        foreach (var option in Projects)
        {
            builder.OpenElement(48, "option");
            builder.AddAttribute(49, "value", option.Root);
            builder.AddAttribute(50, "selected", option.Root == _project);
            builder.AddContent(51, option.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(52, "\n            ");

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "sc-btn sc-btn--primary");
        // Disabled while a summary runs; SummarizeAsync also checks _summarizing itself.
        builder.AddAttribute(56, "disabled", _summarizing);
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SummarizeAsync));
        if (_summarizing)
        {
            builder.AddMarkupContent(58, "<span class=\"sc-spinner\"></span>");
        }

        builder.AddMarkupContent(59, "                Summarize\n            ");
        builder.CloseElement();

        if (_summarizing)
        {
            builder.AddMarkupContent(60, "<span class=\"sc-muted\" role=\"status\">Reading your sessions…</span>");
        }

        builder.CloseElement();

        if (_summaryError is not null)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(63, "role", "alert");
            builder.AddContent(64, _summaryError);
            builder.CloseElement();
        }

        // Copied to a local so the whole block renders one and the same result.
        var summary = _summary;
        if (summary is not null)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "sc-history__summary");

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "sc-history__summary-meta");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "sc-chip sc-chip--accent");
            builder.AddContent(71, Capitalize(summary.PeriodLabel));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                    ");
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "title", AppNavigation.FullTime(summary.SinceUtc) + " to " + AppNavigation.FullTime(summary.UntilUtc));
            builder.AddContent(75, summary.SessionCount);
            builder.AddContent(76, " ");
            builder.AddContent(77, summary.SessionCount == 1 ? "session" : "sessions");
            builder.AddMarkupContent(78, " · ");
            builder.AddContent(79, summary.TurnCount);
            builder.AddContent(80, " ");
            builder.AddContent(81, summary.TurnCount == 1 ? "turn" : "turns");
            builder.CloseElement();
            if (summary.Projects.Count > 0)
            {
                builder.OpenElement(82, "span");
                builder.AddContent(83, "in ");
                builder.AddContent(84, string.Join(", ", summary.Projects));
                builder.CloseElement();
            }

            // When the summary is model-written, it gets a lane chip and a markdown body. A digest
            // with sessions gets an "activity digest" chip and preformatted text. Otherwise only
            // the empty-period sentence is shown, as a muted paragraph.
            if (summary.ModelWritten)
            {
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "sc-chip");
                builder.AddContent(87, "written by ");
                builder.AddContent(88, summary.Lane);
                builder.CloseElement();
            }
            else if (summary.SessionCount > 0)
            {
                builder.AddMarkupContent(89, "<span class=\"sc-chip\">activity digest</span>");
            }

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(summary.Message))
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "sc-notice sc-notice--info");
                builder.AddAttribute(92, "role", "status");
                builder.AddContent(93, summary.Message);
                builder.CloseElement();
            }

            if (summary.ModelWritten)
            {
                builder.OpenComponent<MarkdownView>(94);
                builder.AddComponentParameter(95, "Markdown", summary.Summary);
                builder.AddComponentParameter(96, "Class", "sc-history__summary-body");
                builder.CloseComponent();
            }
            else if (summary.SessionCount > 0)
            {
                builder.OpenElement(97, "pre");
                builder.AddAttribute(98, "class", "sc-history__digest");
                builder.AddContent(99, summary.Summary);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(100, "p");
                builder.AddAttribute(101, "class", "sc-muted");
                builder.AddContent(102, summary.Summary);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(103, "\n\n    ");

        // Sessions card.
        builder.OpenElement(104, "section");
        builder.AddAttribute(105, "class", "sc-card");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(108, "<h2 class=\"sc-card__title\">Sessions</h2>");
        // The count is hidden while loading or when nothing is saved; it reads "N of M" while a
        // filter hides some sessions.
        if (!_loading && _documents.Count > 0)
        {
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "sc-muted");
            builder.AddContent(111, _results.Count == _documents.Count
                ? $"{_documents.Count} sessions"
                : $"{_results.Count} of {_documents.Count} sessions");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(112, "\n        ");

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "sc-history__controls");
        builder.OpenElement(115, "input");
        builder.AddAttribute(116, "type", "search");
        builder.AddAttribute(117, "class", "sc-input");
        builder.AddAttribute(118, "aria-label", "Search sessions");
        builder.AddAttribute(119, "placeholder", "Search titles and what you asked…");
        // The value is set from _query, and OnQueryInput writes typed text back into _query.
        builder.AddAttribute(120, "value", _query);
        builder.AddAttribute(121, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQueryInput));
        builder.AddAttribute(122, "maxlength", "256");
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n            ");

        builder.OpenElement(124, "label");
        builder.AddAttribute(125, "class", "sc-toggle");
        builder.AddAttribute(126, "title", "Also search the assistant's replies");
        builder.OpenElement(127, "input");
        builder.AddAttribute(128, "type", "checkbox");
        builder.AddAttribute(129, "checked", _includeResponses);
        builder.AddAttribute(130, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnIncludeResponsesChanged));
        builder.AddAttribute(131, "aria-label", "Include responses");
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n                <span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(133, "<span>Include responses</span>");
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n            ");

        builder.OpenElement(135, "select");
        builder.AddAttribute(136, "class", "sc-select");
        builder.AddAttribute(137, "aria-label", "Project");
        builder.AddAttribute(138, "value", _project);
        builder.AddAttribute(139, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProjectChanged));
        builder.OpenElement(140, "option");
        builder.AddAttribute(141, "value");
        builder.AddContent(142, "All projects");
        builder.CloseElement();
        foreach (var option in Projects)
        {
            builder.OpenElement(143, "option");
            builder.AddAttribute(144, "value", option.Root);
            builder.AddAttribute(145, "selected", option.Root == _project);
            builder.AddContent(146, option.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(147, "\n            ");

        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "sc-history__segment");
        builder.AddAttribute(150, "role", "group");
        builder.AddAttribute(151, "aria-label", "Group by");
        builder.OpenElement(152, "button");
        builder.AddAttribute(153, "type", "button");
        // The active grouping is shown by both the primary style and aria-pressed.
        builder.AddAttribute(154, "class", "sc-btn sc-btn--sm " + (_byProject ? "" : "sc-btn--primary"));
        builder.AddAttribute(155, "aria-pressed", !_byProject);
        builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGrouping(false)));
        builder.AddContent(157, "By date");
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n                ");
        builder.OpenElement(159, "button");
        builder.AddAttribute(160, "type", "button");
        builder.AddAttribute(161, "class", "sc-btn sc-btn--sm " + (_byProject ? "sc-btn--primary" : ""));
        builder.AddAttribute(162, "aria-pressed", _byProject);
        builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGrouping(true)));
        builder.AddContent(164, "By project");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The first matching state wins: error, then the first-load spinner, then no sessions,
        // then no matches, then the list. A reload with documents already present keeps showing
        // the list.
        if (_error is not null)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(167, "role", "alert");
            builder.AddContent(168, _error);
            builder.CloseElement();
        }
        else if (_loading && _documents.Count == 0)
        {
            builder.AddMarkupContent(169, "<div class=\"sc-empty\" role=\"status\"><span class=\"sc-spinner\"></span> Reading your sessions…</div>");
        }
        else if (_documents.Count == 0)
        {
            builder.AddMarkupContent(170, "<div class=\"sc-empty\"><div class=\"sc-empty__title\">No sessions yet</div>\n                <div>Sessions you start in any repository show here.</div></div>");
        }
        else if (_results.Count == 0)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "sc-empty");
            builder.AddMarkupContent(173, "<div class=\"sc-empty__title\">No sessions match</div>\n                ");
            builder.OpenElement(174, "div");
            builder.AddContent(175, "Try a different word or phrase");
            // Suggests including responses only while that option is off.
            builder.AddContent(176, _includeResponses ? "" : ", or include responses");
            builder.AddContent(177, ".");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "sc-list");
            foreach (var group in Groups)
            {
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "sc-history__group");
                builder.AddContent(182, group.Label);
                builder.CloseElement();

                foreach (var result in group.Items)
                {
                    var session = result.Session;
                    // The row shows a spinner while AppState has a runner for this session that is
                    // running.
                    var running = State.TryGetRunner(session.Id)?.IsRunning ?? false;

                    builder.OpenElement(183, "div");
                    builder.AddAttribute(184, "class", "sc-list__row sc-history__row");
                    // Keyed by session id so rows keep their elements when refreshes reorder the
                    // list.
                    builder.SetKey(session.Id);

                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "sc-grow");
                    builder.OpenElement(187, "a");
                    builder.AddAttribute(188, "class", "sc-history__title");
                    builder.AddAttribute(189, "href", AppNavigation.SessionUrl(session.Id));
                    builder.AddAttribute(190, "title", session.Title);
                    builder.AddContent(191, session.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(192, "\n                                ");

                    builder.OpenElement(193, "div");
                    builder.AddAttribute(194, "class", "sc-history__meta");
                    // In project grouping the group heading already names the project, so the chip
                    // is left out.
                    if (!_byProject)
                    {
                        builder.OpenElement(195, "span");
                        builder.AddAttribute(196, "class", "sc-chip");
                        builder.AddAttribute(197, "title", session.Project);
                        builder.AddContent(198, State.ProjectName(session.Project));
                        builder.CloseElement();
                    }

                    builder.OpenElement(199, "span");
                    builder.AddAttribute(200, "title", "Last activity " + AppNavigation.FullTime(session.LastActivityUtc) + " · started " + AppNavigation.FullTime(session.CreatedUtc));
                    builder.AddContent(201, AppNavigation.DateAndTime(session.LastActivityUtc));
                    builder.CloseElement();
                    builder.AddMarkupContent(202, "\n                                    ");
                    builder.OpenElement(203, "span");
                    builder.AddContent(204, session.Turns.Count);
                    builder.AddContent(205, " ");
                    builder.AddContent(206, session.Turns.Count == 1 ? "turn" : "turns");
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(session.Lane))
                    {
                        builder.OpenElement(207, "span");
                        builder.AddAttribute(208, "class", "sc-chip");
                        builder.AddContent(209, session.Lane);
                        builder.CloseElement();
                    }

                    if (running)
                    {
                        builder.AddMarkupContent(210, "<span class=\"sc-spinner\" title=\"Running\"></span>");
                    }

                    // A match field of None means there is no text match to report, so the
                    // "matched in" note is omitted.
                    if (result.Field != HistoryMatchField.None)
                    {
                        builder.OpenElement(211, "span");
                        builder.AddAttribute(212, "class", "sc-history__field");
                        builder.AddContent(213, "matched in ");
                        builder.AddContent(214, FieldLabel(result.Field));
                        builder.AddContent(215, result.MatchingTurns > 1 ? $", {result.MatchingTurns} turns" : "");
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    if (!string.IsNullOrWhiteSpace(result.Preview))
                    {
                        builder.OpenElement(216, "div");
                        builder.AddAttribute(217, "class", "sc-history__preview");
                        builder.AddAttribute(218, "title", result.Preview);
                        // Segments are added as text content, so the preview is escaped; only the
                        // hits are wrapped in mark elements.
                        foreach (var segment in Highlight(result.Preview))
                        {
                            if (segment.Hit)
                            {
                                builder.OpenElement(219, "mark");
                                builder.AddContent(220, segment.Text);
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.AddContent(221, segment.Text);
                            }
                        }

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.AddMarkupContent(222, "\n                            ");

                    builder.OpenElement(223, "a");
                    builder.AddAttribute(224, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(225, "href", AppNavigation.SessionUrl(session.Id));
                    builder.AddContent(226, "Open");
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Value is parsed as the period, and Label is the text the dropdown shows.
    /// </summary>
    private sealed record PeriodPreset(string Value, string Label);

    /// <summary>
    /// Root is the project's key used for filtering, and Name is the display name.
    /// </summary>
    private sealed record ProjectOption(string Root, string Name);

    /// <summary>
    /// Items is filled after construction while results are bucketed.
    /// </summary>
    private sealed record Group(string Label, List<HistorySearchResult> Items);

    private sealed record Segment(string Text, bool Hit);
}
