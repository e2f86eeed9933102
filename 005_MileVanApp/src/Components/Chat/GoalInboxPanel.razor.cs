using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Goals;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Components.Chat;

/// <summary>Inbox for named agents doing ongoing goal work: messages and replies,
/// plus optional daily reports, delivery results and an activity ledger.</summary>
public partial class GoalInboxPanel : ComponentBase, IDisposable
{
    private IReadOnlyList<GoalContact> _contacts = Array.Empty<GoalContact>();
    private Dictionary<string, string> _displayTitles = new(StringComparer.Ordinal);
    /// <summary>
    /// Only a record never renamed (revision 0) may show the looked-up title. After a rename, the
    /// user's name is shown.
    /// </summary>
    private string DisplayName(GoalContact contact) => GoalDisplayText.Title(
        contact.Revision == 0 ? _displayTitles.GetValueOrDefault(contact.ConversationId) : null, contact.Name);
    private IReadOnlyList<GoalInboxMessage> _messages = Array.Empty<GoalInboxMessage>();
    private IReadOnlyList<GoalReply> _replies = Array.Empty<GoalReply>();
    // Daily reports: their own paging state, separate from the mailbox.
    private const int ReportsPage = 30;
    private GoalReportPage? _reports;
    private List<GoalReport> _reportEntries = new();
    private bool _reportsLoading;
    private bool _reportsRefreshAgain;
    private string? _reportsError;
    // Result ledger: the goal's delivery record, read on its own path.
    private const int ResultsPage = 50;
    private GoalResultPage? _results;
    private List<GoalResult> _resultEntries = new();
    private bool _resultsLoading;
    private bool _resultsRefreshAgain;
    private string? _resultsError;
    // Ledger: the agent's own record of what it did, read from a storage path
    // that does not go through Mailbox at all.
    private const int LedgerPage = 50;
    private PanelView _view = PanelView.Messages;
    private string? _appliedInitialView;
    private CodingGoalLedgerPage? _ledger;
    private List<CodingGoalLedgerEntry> _ledgerEntries = new();
    // Paths that get an Open button, evaluated once per loaded page (see Openable).
    private HashSet<string> _openableFiles = new(StringComparer.Ordinal);
    private bool _includeObservations;
    private bool _ledgerLoading;
    private bool _ledgerRefreshAgain;
    private string? _ledgerError;
    private GoalContact? _contact;
    private Guid? _selected;
    private Guid? _appliedInitial;
    private bool _loading = true;
    private bool _refreshing;
    private bool _refreshAgain;
    private string? _error;
    private bool _hasMore;
    private string _name = "";
    private string _handle = "";
    private bool _renaming;
    private bool _renameBusy;
    private string? _renameError;
    private long _renameRevision;
    private Guid _renameGoal;
    private bool _disposed;
    private long _cursor;
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>The inbox to observe.</summary>
    [Parameter, EditorRequired] public IGoalMailbox Mailbox { get; set; } = null!;

    /// <summary>Optionally select the contact for the goal behind a terminal solution.</summary>
    [Parameter] public Guid? InitialGoalId { get; set; }

    /// <summary>Optional read-only title lookup for work the chat listing has for
    /// that conversation; its title is shown instead of the agent's name, while
    /// the name stays the identity.</summary>
    [Parameter] public Func<string, CancellationToken, Task<string?>>? ReadConversationTitle { get; set; }

    /// <summary>When present, adds a read-only ledger of what this agent did —
    /// what it published, changed, ran and replied, and optionally what it looked at.</summary>
    [Parameter] public ICodingGoalLedger? Ledger { get; set; }

    /// <summary>When present, adds this agent's delivery record: what it posted,
    /// sent, emailed, submitted or released toward the goal.</summary>
    [Parameter] public IGoalResultLedger? Results { get; set; }

    /// <summary>When present, adds this agent's daily reports: what moved the
    /// goal forward each day, and anything the user asked for that it held and
    /// why. Authored by the agent itself.</summary>
    [Parameter] public IGoalReportLedger? Reports { get; set; }

    /// <summary>The starting view: "done" shows the delivery record (or the ledger
    /// when no delivery record is wired), "activity" the full ledger (when one is
    /// wired), "reports" the daily reports (when wired), anything else the message inbox.</summary>
    [Parameter] public string? InitialView { get; set; }

    /// <summary>Whether the inbox is re-read every few seconds.</summary>
    [Parameter] public bool Poll { get; set; } = true;

    /// <summary>
    /// The draft is keyed by goal, and it is null with no selection, which hides the composer.
    /// </summary>
    private GoalInboxDraft? Draft => _selected is { } id ? GoalInboxDraft.For(Mailbox, "goal:" + id) : null;

    /// <summary>One row of the message thread: a sent message or a reply.</summary>
    private sealed record Item(
        string Id, long Sequence, bool Reply, string Label, string Text,
        GoalDeliveryState State, DateTimeOffset At, string? Detail,
        IReadOnlyList<GoalMessageAttachment> Attachments);

    protected override async Task OnInitializedAsync()
    {
        // The first read finishes before polling starts. Poll is read only here.
        await RefreshAsync();
        if (Poll) _ = PollAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Applied only when the value changes, so a view the user picked survives re-renders that
        // pass the same InitialView.
        if (_appliedInitialView != InitialView)
        {
            _appliedInitialView = InitialView;
            // "done" falls back from results to the ledger to messages. "reports" and "activity"
            // need their source wired, or messages are shown.
            _view = string.Equals(InitialView, "reports", StringComparison.OrdinalIgnoreCase)
                    && Reports is not null ? PanelView.Reports
                : string.Equals(InitialView, "done", StringComparison.OrdinalIgnoreCase)
                    ? Results is not null ? PanelView.Results : Ledger is not null ? PanelView.Ledger : PanelView.Messages
                : string.Equals(InitialView, "activity", StringComparison.OrdinalIgnoreCase) && Ledger is not null
                    ? PanelView.Ledger : PanelView.Messages;
        }
        // Each distinct InitialGoalId selects its goal once. After that, the user's own selection
        // is kept.
        if (_appliedInitial != InitialGoalId)
        {
            _appliedInitial = InitialGoalId;
            if (InitialGoalId is { } id) await SelectAsync(id);
        }
    }

    private async Task PollAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            // Disposal cancels the token, which ends the wait with the exception caught below.
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
                await InvokeAsync(async () => { await RefreshAsync(); if (!_disposed) StateHasChanged(); });
        }
        catch (OperationCanceledException) { }
    }

    private async Task SelectAsync(Guid id)
    {
        // _selected changes first, so reads still in flight for the old goal are discarded when
        // they return. Every view is then cleared so nothing from the old goal stays visible.
        _selected = id; _contact = null; _cursor = 0;
        _messages = Array.Empty<GoalInboxMessage>(); _replies = Array.Empty<GoalReply>();
        _renaming = false;
        _ledger = null; _ledgerEntries = new(); _openableFiles = new(StringComparer.Ordinal); _ledgerError = null;
        _results = null; _resultEntries = new(); _resultsError = null;
        _reports = null; _reportEntries = new(); _reportsError = null;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_disposed || _lifetime.IsCancellationRequested) return;
        // One refresh runs at a time. A call that arrives mid-read, such as a poll tick during a
        // send, only sets a flag, and the finally block runs exactly one more refresh for any
        // number of such calls.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        // The selection and cursor are copied before the background read, so the check after it
        // can tell whether the user switched goals in the meantime.
        var selected = _selected;
        var cursor = _cursor;
        try
        {
            // The storage reads run off the renderer thread and return only locals. Fields are
            // assigned after the await, back on the component's dispatcher.
            var reading = await Task.Run(async () =>
            {
                var contacts = await Mailbox.ListAsync(_lifetime.Token);
                var titles = new Dictionary<string, string>(StringComparer.Ordinal);
                if (ReadConversationTitle is { } readTitle)
                {
                    // Only records that were given no name of their own from the user and
                    // whose name is in fact the goal text copied by an earlier Code build.
                    foreach (var untitled in contacts.Where(item =>
                                 item.Revision == 0 && (item.Name.Length > 100 || item.Name.Contains('\n'))))
                    {
                        try
                        {
                            var title = await readTitle(untitled.ConversationId, _lifetime.Token);
                            // An empty title is ignored, so the saved name is shown.
                            if (title is { Length: > 0 }) titles[untitled.ConversationId] = title;
                        }
                        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { throw; }
                        catch { /* a title that cannot be read leaves the name shown */ }
                    }
                }

                // Throws when two contacts share a GoalId, which ends in the refresh error notice.
                var contact = contacts.SingleOrDefault(c => selected is { } goal && c.GoalId == goal);
                var messages = new List<GoalInboxMessage>();
                var replies = new List<GoalReply>();
                var hasMore = false;
                var next = cursor;
                if (contact is not null)
                {
                    var page = await Mailbox.ReadAsync(contact.GoalId, cursor, 200, _lifetime.Token);
                    contact = page.Contact;
                    messages.AddRange(page.Messages);
                    replies.AddRange(page.Replies);
                    hasMore = page.HasMore;
                    next = page.NextSequence;
                    // Defensive guard even though the store mechanically validates.
                    if (hasMore && next <= cursor) throw new InvalidOperationException("The inbox page cursor did not advance.");
                }
                return (contacts, contact, messages, replies, hasMore, next, titles);
            });
            // The selection changed while reading, so this result belongs to another goal and is
            // dropped. The finally block still clears the flags and runs any queued refresh.
            if (selected != _selected) return;
            _contacts = reading.contacts;
            _contact = reading.contact;
            _displayTitles = reading.titles;
            // Re-read tail entries are de-duplicated by stable identifier, including
            // page overlaps where the supplied cursor is historical.
            _messages = _messages.Concat(reading.messages).GroupBy(m => m.Id)
                .Select(g => g.MaxBy(m => m.Sequence)!).ToArray();
            // Within each list, the copy with the highest Sequence is kept for an Id, so a row
            // re-read later replaces the earlier one instead of appearing twice.
            _replies = _replies.Concat(reading.replies).GroupBy(r => r.Id)
                .Select(g => g.MaxBy(r => r.Sequence)!).ToArray();
            _hasMore = reading.hasMore;
            // Each refresh continues from the cursor and appends up to 200 entries. The cursor is
            // reset only when a goal is selected, so messages build up across polls.
            _cursor = reading.next;
            _error = null;
            // The open view is re-read at its current length on every inbox refresh. Views that
            // are not open are left alone until shown.
            if (_view == PanelView.Ledger) await RefreshLedgerAsync(false);
            else if (_view == PanelView.Results) await RefreshResultsAsync(false);
            else if (_view == PanelView.Reports) await RefreshReportsAsync(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            // Messages already loaded and drafts are left as they are.
            _error = "The agent inbox could not refresh. Your drafts are kept. Try Refresh again.";
        }
        finally
        {
            // _loading clears after the first attempt even when it fails, so the loading text does
            // not stay up.
            _refreshing = false; _loading = false;
            if (_refreshAgain) { _refreshAgain = false; await RefreshAsync(); }
        }
    }

    /// <summary>
    /// Loading more is an ordinary refresh, because every refresh already reads onward from the
    /// saved cursor.
    /// </summary>
    private Task LoadMoreAsync() => RefreshAsync();

    /// <summary>Switch between the message inbox and the other views. A view is
    /// read the first time it is shown rather than on every inbox refresh — it
    /// can be hundreds of entries, so a user who never opens it should never
    /// pay for it.</summary>
    private async Task ShowAsync(PanelView view)
    {
        // Choosing the view already shown reads nothing.
        if (_view == view) return;
        _view = view;
        if (view == PanelView.Ledger) await RefreshLedgerAsync(true);
        else if (view == PanelView.Results) await RefreshResultsAsync(true);
        else if (view == PanelView.Reports) await RefreshReportsAsync(true);
    }

    /// <summary>Read the delivery record for the selected goal. This is the
    /// ledger's companion, not a replacement.</summary>
    private async Task RefreshResultsAsync(bool reset)
    {
        if (Results is not { } ledger || _selected is not { } goal || _disposed) return;
        if (_resultsLoading) { _resultsRefreshAgain = true; return; }
        _resultsLoading = true;
        // A reset reads one page. Otherwise the newest entries are re-read from offset 0 as far as
        // the user has paged, so 120 loaded entries re-read as 120 and do not fall back to 50.
        var take = reset ? ResultsPage : Math.Max(ResultsPage, _resultEntries.Count);
        try
        {
            var page = await Task.Run(() => ledger.ListAsync(goal, 0, take, _lifetime.Token));
            if (goal != _selected) return;
            _results = page;
            _resultEntries = page.Results.ToList();
            _resultsError = null;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            _resultsError = "Results could not refresh. Try Refresh again.";
        }
        finally
        {
            _resultsLoading = false;
            if (_resultsRefreshAgain) { _resultsRefreshAgain = false; await RefreshResultsAsync(false); }
        }
    }

    private async Task LoadMoreResultsAsync()
    {
        // A click while a refresh is loading is ignored, not queued. Nothing is read unless the
        // last page reported more.
        if (Results is not { } ledger || _selected is not { } goal || _results is not { HasMore: true } || _resultsLoading) return;
        _resultsLoading = true;
        // The offset is the number already shown. Newer records added at the head shift later
        // ones, so the first rows of this page can repeat the last ones shown.
        var offset = _resultEntries.Count;
        try
        {
            var page = await Task.Run(() => ledger.ListAsync(goal, offset, ResultsPage, _lifetime.Token));
            if (goal != _selected) return;
            // Present each stable identity once. A delivery recorded between two
            // page reads is not repeated under the same Id.
            var known = _resultEntries.Select(result => result.Id).ToHashSet();
            _resultEntries.AddRange(page.Results.Where(result => known.Add(result.Id)));
            _results = page;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception) { _resultsError = "Earlier results could not load. Try again."; }
        finally { _resultsLoading = false; }
    }

    /// <summary>Read the goal's daily reports. Nothing here derives a report from
    /// the results above: the two ledgers guard different things, so one is never
    /// substituted for the other.</summary>
    private async Task RefreshReportsAsync(bool reset)
    {
        if (Reports is not { } ledger || _selected is not { } goal || _disposed) return;
        if (_reportsLoading) { _reportsRefreshAgain = true; return; }
        _reportsLoading = true;
        var take = reset ? ReportsPage : Math.Max(ReportsPage, _reportEntries.Count);
        try
        {
            var page = await Task.Run(() => ledger.ListAsync(goal, 0, take, _lifetime.Token));
            if (goal != _selected) return;
            _reports = page;
            _reportEntries = page.Reports.ToList();
            _reportsError = null;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            _reportsError = "Daily reports could not refresh. Try Refresh again.";
        }
        finally
        {
            _reportsLoading = false;
            if (_reportsRefreshAgain) { _reportsRefreshAgain = false; await RefreshReportsAsync(false); }
        }
    }

    private async Task LoadMoreReportsAsync()
    {
        if (Reports is not { } ledger || _selected is not { } goal || _reports is not { HasMore: true } || _reportsLoading) return;
        _reportsLoading = true;
        var offset = _reportEntries.Count;
        try
        {
            var page = await Task.Run(() => ledger.ListAsync(goal, offset, ReportsPage, _lifetime.Token));
            if (goal != _selected) return;
            // A page edge can repeat the same record.
            var known = _reportEntries.Select(report => report.Id).ToHashSet();
            _reportEntries.AddRange(page.Reports.Where(report => known.Add(report.Id)));
            _reports = page;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception) { _reportsError = "Earlier reports could not load. Try again."; }
        finally { _reportsLoading = false; }
    }

    private static string UpdatedLabel(GoalReport report)
    {
        var local = report.RecordedUtc.ToLocalTime();
        // A report updated on its own local day shows only the time. A later update shows date and
        // time, so a revision made the next morning is not mistaken for that day's.
        var when = DateOnly.FromDateTime(local.DateTime) == report.Day
            ? local.ToString("t") : AppNavigation.DateAndTime(report.RecordedUtc.UtcDateTime);
        // The revision is shown only from 2 on.
        return report.Revision > 1 ? $"{when} · revision {report.Revision}" : when;
    }

    private static string UpdatedTitle(GoalReport report)
        => report.Revision > 1
            ? $"Revision {report.Revision} of this day's report, recorded {report.RecordedUtc.ToLocalTime():f}"
            : $"Recorded {report.RecordedUtc.ToLocalTime():f}";

    /// <summary>A report is prose the agent wrote, so its blank lines are honored
    /// as paragraph breaks. Render-time only: the stored text stays byte-exact.</summary>
    private static IEnumerable<string> Paragraphs(string text)
        => Regex.Split(text.Replace("\r\n", "\n"), @"\n[ \t]*\n+")
            .Select(paragraph => paragraph.Trim())
            .Where(paragraph => paragraph.Length > 0);

    /// <summary>Bare web addresses in report prose become links. Plain text, never
    /// HTML, and only http/https, so a hostile target cannot reach here as markup
    /// or a script.</summary>
    private static readonly Regex LinkPattern = new(
        @"https?://[^\s<>""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Splits one paragraph of report prose into plain and linked runs.
    /// Only components with an absolute http/https address and a host are links.</summary>
    private static IEnumerable<(string Text, string? Url)> Segments(string text)
    {
        var start = 0;
        foreach (Match match in LinkPattern.Matches(text))
        {
            if (match.Index < start) continue;
            var url = TrimLink(match.Value);
            // A rejected candidate leaves the start where it was, so its text stays inside the
            // surrounding plain run.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
                continue;
            if (match.Index > start) yield return (text[start..match.Index], null);
            yield return (LinkLabel(url, uri), url);
            start = match.Index + url.Length;
        }
        if (start < text.Length) yield return (text[start..], null);
    }

    /// <summary>Prose writes a link before sentence punctuation; those characters
    /// are not data and must not be part of the destination. A closing bracket
    /// is kept when it balances one inside the address.</summary>
    private static string TrimLink(string candidate)
    {
        while (candidate.Length > 0)
        {
            switch (candidate[^1])
            {
                // Stripping repeats, so a tail like "?!." is removed entirely.
                case '.' or ',' or '!' or '?' or ';' or ':' or '"' or '\'':
                    candidate = candidate[..^1];
                    continue;
            }

            if (candidate[^1] == ')' && candidate.Count(c => c == ')') > candidate.Count(c => c == '('))
            {
                candidate = candidate[..^1];
                continue;
            }

            // Brackets follow the same balance rule. Any other last character ends the trimming.
            if (candidate[^1] != ']') break;
            if (candidate.Count(c => c == ']') <= candidate.Count(c => c == '[')) break;
            candidate = candidate[..^1];
        }

        return candidate;
    }

    /// <summary>The host and path are shown so a reader can see where a link goes
    /// before following it; the full address is in its tooltip.</summary>
    private static string LinkLabel(string url, Uri uri)
    {
        var label = Host(url) + uri.AbsolutePath.TrimEnd('/');
        // Capped at 60 characters, as 59 characters plus an ellipsis.
        return label.Length > 60 ? label[..59] + "…" : label;
    }

    private static string ResultKindLabel(GoalResultKind kind) => kind switch
    {
        GoalResultKind.PublicPost => "Posted",
        GoalResultKind.Message => "Message sent",
        GoalResultKind.Email => "Email sent",
        GoalResultKind.Submission => "Submitted",
        GoalResultKind.Commit => "Committed",
        GoalResultKind.Release => "Released",
        GoalResultKind.Public => "Shared",
        _ => "Other",
    };

    private static string ResultStateLabel(GoalResultState state) => state switch
    {
        GoalResultState.Pending => "Pending",
        GoalResultState.Verified => "Confirmed",
        GoalResultState.Failed => "Failed",
        GoalResultState.Withdrawn => "Withdrawn",
        _ => "",
    };

    /// <summary>A recorded address is a link only when it is an absolute http/https
    /// address with a host, the same rule report prose follows.</summary>
    private static string? WebLink(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme is "http" or "https" && !string.IsNullOrEmpty(uri.Host) ? url : null;

    /// <summary>
    /// Returns an empty string for an address that does not parse.
    /// </summary>
    private static string Host(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? (uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host) : "";

    private static string ResultStateChip(GoalResultState state) => state switch
    {
        GoalResultState.Verified => "sc-chip--ok",
        GoalResultState.Failed => "sc-chip--danger",
        GoalResultState.Withdrawn => "sc-chip--warn",
        _ => "",
    };

    private static string ResultStateTitle(GoalResultState state) => state switch
    {
        GoalResultState.Pending => "Sent or submitted; waiting to be accepted",
        GoalResultState.Verified => "The agent went back and saw it live where it was published",
        GoalResultState.Failed => "It did not go through",
        GoalResultState.Withdrawn => "The agent took it back down",
        _ => "",
    };

    /// <summary>The checkbox's own change event: the ledger is re-read from the
    /// newest entry with the new filter.</summary>
    private async Task ToggleObservationsAsync(ChangeEventArgs args)
    {
        // The value can arrive as a bool or as the text "true"; anything else counts as off.
        _includeObservations = args.Value is bool b && b ||
                               string.Equals(args.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        await RefreshLedgerAsync(true);
    }

    /// <summary>
    /// Read this goal's ledger. <paramref name="reset"/> starts over from the
    /// newest entry — switching between goals, toggling the observation filter,
    /// or Refresh. Otherwise the view already loaded is re-read and grown as far
    /// as the user has paged, so a new attempt or a new result appears without
    /// discarding what is on screen.
    /// </summary>
    private async Task RefreshLedgerAsync(bool reset)
    {
        if (Ledger is not { } ledger || _selected is not { } goal || _disposed) return;
        if (_ledgerLoading) { _ledgerRefreshAgain = true; return; }
        _ledgerLoading = true;
        var take = reset ? LedgerPage : Math.Max(LedgerPage, _ledgerEntries.Count);
        var include = _includeObservations;
        try
        {
            var page = await Task.Run(() => ledger.ReadAsync(goal, 0, take, include, _lifetime.Token));
            // Openable touches the filesystem, so it runs off the renderer thread once per page.
            var openable = await Task.Run(() => Openable(page));
            // A page read under the other filter or for another goal is dropped, so it never
            // replaces the entries of the current one. The openable set is computed before this
            // check and is dropped with it.
            if (goal != _selected || include != _includeObservations || page is null) return;
            _ledger = page;
            _ledgerEntries = page.Entries.ToList();
            _openableFiles = openable;
            _ledgerError = null;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception) { _ledgerError = "What's been done could not refresh. Try Refresh again."; }
        finally
        {
            _ledgerLoading = false;
            // A refresh requested during a load re-runs from the newest entry with one page. The
            // results and reports refreshes re-run at their loaded length instead.
            if (_ledgerRefreshAgain) { _ledgerRefreshAgain = false; await RefreshLedgerAsync(true); }
        }
    }

    private async Task LoadMoreLedgerAsync()
    {
        if (Ledger is not { } ledger || _selected is not { } goal || _ledger is not { HasMore: true } || _ledgerLoading) return;
        _ledgerLoading = true;
        var include = _includeObservations;
        var offset = _ledgerEntries.Count;
        try
        {
            var page = await Task.Run(() => ledger.ReadAsync(goal, offset, LedgerPage, include, _lifetime.Token));
            var openable = await Task.Run(() => Openable(page));
            if (goal != _selected || include != _includeObservations || page is null) return;
            // A run that finished while this was being read can put two entries
            // with the same key at the page edge; one per key, not one per read.
            var known = _ledgerEntries.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
            _ledgerEntries.AddRange(page.Entries.Where(entry => known.Add(entry.Key)));
            // Openable paths from earlier pages stay, so their buttons remain after loading more.
            _openableFiles.UnionWith(openable);
            _ledger = page;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception) { _ledgerError = "Earlier entries could not load. Try again."; }
        finally { _ledgerLoading = false; }
    }

    /// <summary>Which of this page's paths the host allows an Open button for.
    /// Evaluated once per page and remembered beside it — never a filesystem call
    /// per row during rendering — and computed off the renderer thread: paths are
    /// arbitrary and can live on a network volume, and a volume that has gone away
    /// can stall the check long enough to freeze the whole window.</summary>
    private static HashSet<string> Openable(CodingGoalLedgerPage? page)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        if (page is null) return paths;
        foreach (var file in page.Entries.SelectMany(entry => entry.Files))
            if (Path.IsPathRooted(file) && File.Exists(file)) paths.Add(file);
        return paths;
    }

    /// <summary>Show a changed path relative to the goal's own checkout, with the
    /// full path one hover away.</summary>
    private string FileLabel(string file)
    {
        // The root must be followed by a separator, so with root "/work/repo" the path
        // "/work/repo/src/a.cs" shows "src/a.cs", while "/work/repo2/x" is shown whole.
        var root = _ledger?.RepositoryRoot?.TrimEnd('/', '\\');
        return !string.IsNullOrEmpty(root)
               && file.Length > root.Length
               && file.StartsWith(root, StringComparison.Ordinal)
               && file[root.Length] is '/' or '\\'
            ? file[(root.Length + 1)..]
            : file;
    }

    private async Task OpenFileAsync(string file)
    {
        try
        {
            // A false return and a thrown error both surface in the ledger's error notice.
            if (!await DesktopPlatform.OpenFileAsync(file)) _ledgerError = $"No app could open {FileLabel(file)}.";
        }
        catch (Exception ex) { _ledgerError = ex.Message; }
    }

    private static string KindLabel(CodingGoalLedgerKind kind) => kind switch
    {
        CodingGoalLedgerKind.Delivery => "Published",
        CodingGoalLedgerKind.Edit => "Changed files",
        CodingGoalLedgerKind.Test => "Ran",
        CodingGoalLedgerKind.Response => "Replied",
        CodingGoalLedgerKind.Observation => "Looked at",
        CodingGoalLedgerKind.Failed => "Failed",
        _ => "Uncertain",
    };

    private static string KindChip(CodingGoalLedgerKind kind) => kind switch
    {
        CodingGoalLedgerKind.Failed => "sc-chip--danger",
        CodingGoalLedgerKind.Uncertain => "sc-chip--warn",
        _ => "",
    };

    private async Task SendAsync()
    {
        // Sending needs a loaded contact that is not closed, plus a draft, which exists only when
        // a goal is selected.
        if (_selected is not { } id || _contact is not { IsClosed: false } || Draft is not { } draft) return;
        await draft.SubmitAsync(Mailbox, id);
        await RefreshAsync();
    }

    private async Task RetryAsync()
    {
        if (Draft is not { } draft) return;
        await draft.RetryAsync(Mailbox);
        await RefreshAsync();
    }

    private void BeginRename()
    {
        if (_contact is not { } contact) return;
        // The goal and revision are captured when editing begins and are sent as they are. The
        // error text asks the user to reopen to use the latest version.
        _renameGoal = contact.GoalId; _renameRevision = contact.Revision;
        _name = contact.Name; _handle = contact.Handle;
        _renaming = true; _renameError = null;
    }

    private async Task RenameAsync()
    {
        // Ignores a second click while a rename is in flight.
        if (_renameBusy) return;
        _renameBusy = true;
        try
        {
            await Task.Run(() => Mailbox.RenameAsync(_renameGoal, _name, _handle, _renameRevision, _lifetime.Token));
            _renaming = false;
            await RefreshAsync();
        }
        catch (Exception)
        {
            // Every failure lands here. _name and _handle are untouched, so the user's edits stay
            // in the form.
            _renameError = "The goal name was not saved. It may have changed elsewhere, or the handle is invalid or already used. Your edits are kept; cancel and reopen to use the latest version.";
        }
        finally { _renameBusy = false; }
    }

    /// <summary>
    /// Sent messages and replies are merged into one thread, ordered by time with Sequence as the
    /// tie-break.
    /// </summary>
    private IEnumerable<Item> Items() => _messages.Select(m => new Item(m.Id, m.Sequence, false,
            m.Kind.ToString(), m.Text, m.State, m.CreatedUtc, m.AttachmentIssue ?? m.DeliveryDetail,
            m.Attachments ?? Array.Empty<GoalMessageAttachment>()))
        .Concat(_replies.Select(r => new Item(r.Id, r.Sequence, true,
            r.Origin == GoalReplyOrigin.CodeStatus ? "Code status" : "Goal reply",
            r.Text, r.Disposition, r.CreatedUtc,
            r.Origin == GoalReplyOrigin.CodeStatus ? "Automatic status notice · unread when recorded" : $"In reply to message {r.MessageId}",
            Array.Empty<GoalMessageAttachment>())))
        .OrderBy(item => item.At).ThenBy(item => item.Sequence);

    /// <summary>The views of the thread area: the message inbox, the activity
    /// ledger, the delivery results and the daily reports.</summary>
    private enum PanelView { Messages, Ledger, Results, Reports }

    /// <summary>
    /// The flag is set before cancelling, so RefreshAsync and the poll callback stop early from
    /// here on.
    /// </summary>
    public void Dispose() { _disposed = true; _lifetime.Cancel(); _lifetime.Dispose(); }
}
