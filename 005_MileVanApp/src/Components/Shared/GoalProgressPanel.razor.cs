/*
 * Loads one goal's progress snapshot through the supplied reader and renders it as a drill-down
 * panel with a header, notices, model routes, the latest report, repairs, website outcomes and a
 * website activity trail. When the goal or reader changes, the parameters hook resets paging and
 * calls Load; the paging and refresh buttons adjust an offset and call Load again. Load cancels
 * any earlier request and stamps each call with a generation number, so only the newest call may
 * write the shared fields that BuildRenderTree reads. Dispose bumps that generation and cancels,
 * so a load that is still running cannot touch the component afterwards.
 */
using MileVan.App.Services;
using SydeTor.Agent.Communication;
using SydeTor.Chat.Components;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Observability;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace MileVan.App.Components.Shared;

/// <summary>
/// Every load state lives in private fields, and the render tree is rebuilt from them after each
/// lifecycle or event await completes.
/// </summary>
public class GoalProgressPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// The snapshot being shown. It is null before the first load, after a failed load, and when
    /// the reader returns null, which is what makes the "Goal not found" branch possible.
    /// </summary>
    private GoalProgressData? _data;
    /// <summary>
    /// The goal id and reader instance of the last applied parameters, kept so an unchanged parent
    /// re-render does not refetch and reset paging.
    /// </summary>
    private Guid? _applied;
    private ICodingGoalProgressReader? _appliedReader;
    /// <summary>
    /// Token source of the load in flight. A newer load cancels it, and it is cleared when the
    /// newest load finishes.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Incremented by every Load and by Dispose. A load writes results only while its captured
    /// value still equals this field.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Outcome offset, moved in steps of 50; the activity offset below moves in steps of 100. Both
    /// are sent to the reader as they are.
    /// </summary>
    private int _resultOffset;
    private int _activityOffset;
    private bool _loading;
    private bool _disposed;
    private string? _error;

    [Parameter, EditorRequired] public Guid GoalId { get; set; }
    [Parameter, EditorRequired] public ICodingGoalProgressReader Reader { get; set; } = null!;
    /// <summary>
    /// Optional lookup of a conversation title. Any failure of it other than this load's own
    /// cancellation is swallowed, and the title then falls back.
    /// </summary>
    [Parameter] public Func<string, CancellationToken, Task<string?>>? ReadConversationTitle { get; set; }
    /// <summary>
    /// Replaced on each successful load by GoalDisplayText.Title, which is given the looked-up
    /// title (possibly null) and the objective.
    /// </summary>
    private string _displayTitle = "Ongoing work";

    protected override async Task OnParametersSetAsync()
    {
        // Blazor runs this hook on every parent render, so without this guard each parent render
        // would refetch and jump back to the first page. Reference equality means a new reader
        // instance forces a reload even for the same goal.
        if (_applied == GoalId && ReferenceEquals(_appliedReader, Reader)) return;
        _applied = GoalId;
        _appliedReader = Reader;
        // Clearing the snapshot keeps the previous goal's content from showing while the new goal
        // loads. Both pagers return to their first page.
        _data = null;
        _resultOffset = _activityOffset = 0;
        await Load();
    }

    private Task Refresh() => Load();
    /// <summary>
    /// Offsets only grow or clamp at zero. For example, an offset of 30 going back gives
    /// Math.Max(0, -20) = 0, never a negative offset.
    /// </summary>
    private Task NextResults() { _resultOffset += 50; return Load(); }
    private Task PreviousResults() { _resultOffset = Math.Max(0, _resultOffset - 50); return Load(); }
    private Task NextActivity() { _activityOffset += 100; return Load(); }
    private Task PreviousActivity() { _activityOffset = Math.Max(0, _activityOffset - 100); return Load(); }

    /// <summary>
    /// Shared by the parameters hook, Refresh and every pager, so the offsets in the fields are
    /// always the page being requested.
    /// </summary>
    private async Task Load()
    {
        // After Dispose no new request may start, so a click that arrives late does nothing.
        if (_disposed) return;
        // Stops the superseded read. Even if that read finishes anyway, its generation check below
        // discards its result.
        _request?.Cancel();
        // The source is disposed when this call returns; _request is cleared in finally only when
        // this call is still the newest.
        using var request = new CancellationTokenSource();
        _request = request;
        // Captures this call's generation. For example, load A takes 3 and a page click starts
        // load B with 4; when A returns, 3 != 4 and A writes nothing.
        var generation = ++_generation;
        // Parameters and offsets are copied to locals so the background lambda and the goal check
        // use the values of this request even if fields change during the awaits.
        var goalId = GoalId;
        var reader = Reader;
        var results = _resultOffset;
        var activity = _activityOffset;
        // Set before the first await, so the render Blazor does at that await already shows the
        // loading status and no stale error.
        _loading = true;
        _error = null;
        try
        {
            // Task.Run moves the reader off the renderer's context. The token is passed to both,
            // so a cancel before the work starts skips it.
            var data = await Task.Run(() => reader.ReadAsync(goalId, results, activity, request.Token), request.Token);
            // A snapshot for another goal is treated as a failure and reaches the general catch,
            // which clears the data and shows the error text.
            if (data is not null && data.GoalId != goalId) throw new InvalidDataException("The returned progress belongs to another goal.");
            string? title = null;
            // The title is looked up only when a snapshot exists and a delegate was supplied.
            if (data is not null && ReadConversationTitle is { } readTitle)
            {
                // Only this request's cancellation is rethrown, so it ends the load quietly; any
                // other title failure leaves title null.
                try { title = await Task.Run(() => readTitle(data.ConversationId, request.Token), request.Token); }
                catch (OperationCanceledException) when (request.IsCancellationRequested) { throw; }
                catch { }
            }
            // The return still runs finally, whose own generation check then leaves the flags to
            // the newer load.
            if (_disposed || generation != _generation) return;
            _data = data;
            _displayTitle = GoalDisplayText.Title(title, data?.Objective);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception)
        {
            // Only the newest live load reports failure. Clearing the data brings back the top
            // Refresh row and hides content that may be stale.
            if (!_disposed && generation == _generation)
            {
                _data = null;
                _error = "Progress could not be loaded. Reopen this goal to try again.";
            }
        }
        finally
        {
            // A superseded load must not clear _loading, because the newer load is still running
            // and owns the flag.
            if (!_disposed && generation == _generation)
            {
                _loading = false;
                _request = null;
            }
        }
    }

    /// <summary>
    /// Bumping the generation makes any in-flight load fail its check, so neither its results nor
    /// its finally block write to the disposed component.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _generation++;
        _request?.Cancel();
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, and Blazor's diff compares them between
    /// renders. Loops reuse the same numbers and use SetKey on each item so entries match across
    /// reloads.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-goal-progress");
        builder.AddAttribute(2, "aria-label", "Goal progress drill-down");
        // With no snapshot (loading, failed or not found) Refresh sits at the top. Once a snapshot
        // exists, Refresh moves into the header instead.
        if (_data is null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sc-row");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "sc-btn");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddContent(9, "Refresh");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(12, "role", "alert");
            builder.AddContent(13, _error);
            builder.CloseElement();
        }
        // Paging does not clear _data, so during a page change this status appears above the
        // content of the previous page.
        if (_loading)
        {
            builder.AddMarkupContent(14, "<p role=\"status\">Loading recorded progress…</p>");
        }
        // The header's links use the conversation id for the session and team-map links, and the
        // goal id for the inbox link.
        var data = _data;
        if (data is not null)
        {
            builder.OpenElement(15, "header");
            builder.AddAttribute(16, "class", "sc-goal-progress__hero");
            builder.OpenElement(17, "div");
            builder.AddMarkupContent(18, "<div class=\"sc-observe-eyebrow\">Goal progress</div>");
            builder.OpenElement(19, "h2");
            builder.AddContent(20, _displayTitle);
            builder.CloseElement();
            builder.OpenElement(21, "p");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "sc-chip");
            builder.AddContent(24, data.Status);
            builder.CloseElement();
            builder.AddMarkupContent(25, " · ");
            builder.AddContent(26, data.Attempt);
            builder.AddContent(27, " recorded attempts");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n            ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "sc-row");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", "sc-btn");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddContent(35, "Refresh");
            builder.CloseElement();
            builder.OpenElement(36, "a");
            builder.AddAttribute(37, "class", "sc-btn");
            builder.AddAttribute(38, "href", AppNavigation.SessionUrl(data.ConversationId));
            builder.AddContent(39, "Open work");
            builder.CloseElement();
            builder.OpenElement(40, "a");
            builder.AddAttribute(41, "class", "sc-btn");
            builder.AddAttribute(42, "href", $"/goals/{data.GoalId}");
            builder.AddContent(43, "Agent inbox");
            builder.CloseElement();
            builder.OpenElement(44, "a");
            builder.AddAttribute(45, "class", "sc-btn");
            // The conversation id is escaped because it is sent as a query value.
            builder.AddAttribute(46, "href", "/agents?root=" + Uri.EscapeDataString(data.ConversationId));
            builder.AddContent(47, "View team map");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The notice is shown only when the summary has visible text; whitespace alone is
            // ignored.
            if (!string.IsNullOrWhiteSpace(data.AttentionSummary))
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "sc-notice sc-notice--error");
                builder.AddAttribute(50, "role", "alert");
                builder.AddMarkupContent(51, "<strong>Next step</strong>");
                builder.OpenElement(52, "p");
                builder.AddContent(53, data.AttentionSummary);
                builder.CloseElement();
                builder.OpenElement(54, "a");
                builder.AddAttribute(55, "href", AppNavigation.SessionUrl(data.ConversationId));
                builder.AddContent(56, "Open work to continue");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(data.LastFailure))
            {
                builder.OpenElement(57, "details");
                builder.AddMarkupContent(58, "<summary>Earlier issue · technical details</summary>");
                builder.OpenElement(59, "p");
                builder.AddAttribute(60, "class", "sc-observe-prose");
                builder.AddAttribute(61, "style", "overflow-wrap:anywhere;white-space:pre-wrap");
                builder.AddContent(62, data.LastFailure);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(63, "details");
            builder.AddMarkupContent(64, "<summary>Goal instructions</summary>");
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "sc-observe-prose");
            builder.AddContent(67, data.Objective);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n        ");

            builder.OpenElement(69, "details");
            builder.AddAttribute(70, "class", "sc-card");
            builder.AddMarkupContent(71, "<summary>AI model details</summary>");
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "sc-muted");
            builder.AddContent(74, "Saved starting choice: ");
            // A null or empty starting model both display as "Not recorded".
            builder.AddContent(75, string.IsNullOrEmpty(data.StartingModel) ? "Not recorded" : data.StartingModel);
            builder.AddContent(76, ". Selected routes below are observations from this host, not token or cost accounting.");
            builder.CloseElement();
            if (data.ModelRoutes.Count > 0)
            {
                builder.OpenElement(77, "ol");
                builder.AddAttribute(78, "class", "sc-model-history");
                // Enumerable.Reverse yields a reversed sequence, whereas calling Reverse as an
                // instance method on a List would reverse the snapshot's list in place. Routes
                // therefore show in the reverse of their stored order.
                foreach (AgentModelRoute route in Enumerable.Reverse(data.ModelRoutes))
                {
                    builder.OpenElement(79, "li");
                    builder.OpenElement(80, "strong");
                    builder.AddContent(81, GoalProgressView.Text(route.Model, 160));
                    builder.CloseElement();
                    builder.OpenElement(82, "span");
                    // The provider is shown when present; otherwise the lane is shown.
                    builder.AddContent(83, GoalProgressView.Text(route.Provider ?? route.Lane, 80));
                    builder.AddMarkupContent(84, " · ");
                    builder.AddContent(85, TeamMapView.LocationLabel(route.Location));
                    builder.CloseElement();
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "sc-muted");
                    builder.AddContent(88, route.Origin);
                    builder.AddMarkupContent(89, " · ");
                    builder.AddContent(90, AppNavigation.FullTime(route.ObservedUtc));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(91, "<p class=\"sc-muted\">No selected route observed in this host. Opening this view does not start the goal or a model.</p>");
            }
            builder.CloseElement();

            // Only the first report is shown, as the latest. An empty list gives null and falls to
            // the "no report" text.
            GoalReport? report = data.Reports.FirstOrDefault();
            if (report is not null)
            {
                builder.OpenElement(92, "section");
                builder.AddAttribute(93, "class", "sc-card sc-progress-report");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "sc-observe-eyebrow");
                builder.AddMarkupContent(96, "Latest reported contribution · ");
                builder.AddContent(97, report.Day.ToString("MMM d"));
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                ");
                builder.OpenElement(99, "h3");
                builder.AddContent(100, GoalProgressView.Text(report.Headline, 200));
                builder.CloseElement();
                // Null Achieved makes the lifted comparison false, so it renders inline. For
                // example, a 300-character update goes into a collapsed details element, while a
                // 200-character one renders inline.
                if (report.Achieved?.Length > 280)
                {
                    builder.OpenElement(101, "details");
                    builder.AddMarkupContent(102, "<summary>Read full update</summary>");
                    builder.OpenComponent<MarkdownView>(103);
                    builder.AddComponentParameter(104, "Markdown", GoalProgressView.Text(report.Achieved, 4000));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    // This branch uses its own sequence numbers, so switching between the two
                    // branches replaces the MarkdownView instead of reusing it.
                    builder.OpenComponent<MarkdownView>(105);
                    builder.AddComponentParameter(106, "Markdown", GoalProgressView.Text(report.Achieved, 4000));
                    builder.CloseComponent();
                }
                // Each metric shows its value in bold above its key.
                if (report.Metrics.Count > 0)
                {
                    builder.AddMarkupContent(107, "<h4>Reported measurements</h4>");
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "sc-progress-measures");
                    foreach (KeyValuePair<string, string> metric in report.Metrics)
                    {
                        builder.OpenElement(110, "div");
                        builder.AddAttribute(111, "class", "sc-progress-measure");
                        builder.OpenElement(112, "strong");
                        builder.AddContent(113, GoalProgressView.Text(metric.Value, 100));
                        builder.CloseElement();
                        builder.OpenElement(114, "span");
                        builder.AddContent(115, GoalProgressView.Text(metric.Key, 40));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // Only the count of held requests is shown here; the link below leads to the
                // reports view.
                if (report.Held.Count > 0)
                {
                    builder.OpenElement(116, "p");
                    builder.AddAttribute(117, "class", "sc-chip sc-chip--warn");
                    builder.AddContent(118, report.Held.Count);
                    builder.AddContent(119, " requests held in this report");
                    builder.CloseElement();
                }
                builder.OpenElement(120, "a");
                builder.AddAttribute(121, "href", $"/goals/{data.GoalId}?view=reports");
                builder.AddContent(122, "Read daily reports and held requests");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(123, "<p class=\"sc-muted\">No daily contribution report has been recorded yet.</p>");
            }

            // The section is omitted when there are no repairs. Keying by ItemId keeps each
            // RepairTimeline instance tied to the same repair across reloads.
            if (data.Repairs.Count > 0)
            {
                builder.OpenElement(124, "section");
                builder.AddAttribute(125, "class", "sc-card");
                builder.AddMarkupContent(126, "<h2>Repair progress</h2>");
                builder.AddMarkupContent(127, "<p class=\"sc-muted\">Repairs linked to this exact goal, newest first. Earlier goal revisions remain historical.</p>");
                foreach (RepairProgressView repair in data.Repairs)
                {
                    builder.OpenComponent<RepairTimeline>(128);
                    builder.AddComponentParameter(129, "Progress", repair);
                    builder.SetKey(repair.ItemId);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.OpenElement(130, "section");
            builder.AddAttribute(131, "aria-label", "Website outcomes");
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "sc-progress-section");
            builder.AddMarkupContent(134, "<h2>Recorded results</h2>");
            builder.OpenElement(135, "span");
            builder.AddAttribute(136, "class", "sc-muted");
            // These are the reader's loaded count and total, describing the current page.
            builder.AddContent(137, data.ResultsLoaded);
            builder.AddContent(138, " loaded of ");
            builder.AddContent(139, data.ResultsTotal);
            builder.AddContent(140, " recorded outcomes");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n            ");
            builder.AddMarkupContent(142, "<details><summary>About these results</summary><p class=\"sc-muted\">Outcomes and contributions are agent-reported; tool activity alone does not prove achievement. Counts describe the loaded page, not a completion percentage.</p></details>");
            // The empty card appears when there are no sites, and the loop below then renders
            // nothing.
            if (data.Sites.Count == 0)
            {
                builder.AddMarkupContent(143, "<div class=\"sc-card sc-empty\"><h3>No recorded outcomes yet</h3><p>Posts, submissions, messages and other results appear when the goal records them. Browsing alone does not create an outcome.</p></div>");
            }
            foreach (WebsiteGroup site in data.Sites)
            {
                builder.OpenElement(144, "section");
                builder.AddAttribute(145, "class", "sc-card sc-website-group");
                builder.SetKey(site.Site);
                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "sc-progress-section");
                builder.OpenElement(148, "h3");
                builder.AddContent(149, site.Site);
                builder.CloseElement();
                builder.OpenElement(150, "span");
                builder.AddAttribute(151, "class", "sc-chip");
                builder.AddContent(152, site.Outcomes.Count);
                builder.AddContent(153, " recorded");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(154, "\n                    ");
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "sc-outcome-bars");
                builder.AddAttribute(157, "aria-label", "Recorded state counts");
                // GroupBy keeps groups in order of first appearance. Each bar's flex-grow is its
                // count; for example, 3 posted and 1 failed give flex-grow 3 and 1, so the widths
                // follow the counts. The lowercased state becomes a CSS modifier class.
                foreach (IGrouping<string, WebsiteOutcome> state in site.Outcomes.GroupBy(o => o.State))
                {
                    builder.OpenElement(158, "span");
                    builder.AddAttribute(159, "class", "sc-outcome-bar sc-outcome-bar--" + state.Key.ToLowerInvariant());
                    builder.AddAttribute(160, "style", "flex-grow:" + state.Count().ToString());
                    builder.AddContent(161, state.Key);
                    builder.AddContent(162, " ");
                    builder.AddContent(163, state.Count());
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n                    ");
                builder.OpenElement(165, "ol");
                builder.AddAttribute(166, "class", "sc-website-history");
                foreach (WebsiteOutcome outcome in site.Outcomes)
                {
                    builder.OpenElement(167, "li");
                    builder.SetKey(outcome.Id);
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "sc-progress-section");
                    builder.OpenElement(170, "strong");
                    builder.AddContent(171, outcome.Title);
                    builder.CloseElement();
                    builder.OpenElement(172, "span");
                    builder.AddAttribute(173, "class", "sc-chip");
                    builder.AddContent(174, "Reported ");
                    builder.AddContent(175, outcome.State);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\n                                ");
                    builder.OpenElement(177, "time");
                    // The datetime attribute gets the round-trip "o" form, while the visible text
                    // is converted to local time.
                    builder.AddAttribute(178, "datetime", outcome.AtUtc.ToString("o"));
                    builder.AddContent(179, outcome.AtUtc.ToLocalTime().ToString("MMM d, h:mm tt"));
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(outcome.Summary))
                    {
                        builder.OpenElement(180, "p");
                        builder.AddContent(181, outcome.Summary);
                        builder.CloseElement();
                    }
                    // The link appears only when a URL was recorded. It opens in a new tab, and
                    // noopener noreferrer keeps the opened page from reaching this window through
                    // opener and from receiving the referrer.
                    if (outcome.Url is { } url)
                    {
                        builder.OpenElement(182, "a");
                        builder.AddAttribute(183, "href", url);
                        builder.AddAttribute(184, "target", "_blank");
                        builder.AddAttribute(185, "rel", "noopener noreferrer");
                        builder.AddContent(186, "Open recorded page on ");
                        builder.AddContent(187, outcome.Site);
                        builder.CloseElement();
                    }
                    builder.OpenElement(188, "details");
                    builder.AddMarkupContent(189, "<summary>How this connects to the goal</summary>");
                    // The pattern requires a non-null, non-empty contribution; otherwise the
                    // fallback sentence is shown.
                    if (outcome.Contribution is { Length: > 0 } contribution)
                    {
                        builder.AddMarkupContent(190, "<p class=\"sc-muted\">A daily report explicitly associates this result with the following contribution. This does not establish that this result caused a measured change.</p>");
                        builder.OpenElement(191, "p");
                        builder.AddAttribute(192, "class", "sc-observe-prose");
                        builder.AddContent(193, contribution);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(194, "<p>Recorded for this goal; no contribution link was found in the latest 30 daily reports.</p>");
                    }
                    if (outcome.Evidence is { Length: > 0 } evidence)
                    {
                        builder.OpenElement(195, "p");
                        builder.AddAttribute(196, "class", "sc-muted");
                        builder.AddContent(197, "Recorded evidence reference: ");
                        builder.AddContent(198, evidence);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "sc-row");
            // The pager buttons follow the offset and the more-results flag returned in the
            // snapshot rather than the requested field, so they show whether the reader has more.
            if (data.ResultOffset > 0)
            {
                builder.OpenElement(201, "button");
                builder.AddAttribute(202, "type", "button");
                builder.AddAttribute(203, "class", "sc-btn");
                builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousResults));
                builder.AddContent(205, "Newer outcomes");
                builder.CloseElement();
            }
            if (data.MoreResults)
            {
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "type", "button");
                builder.AddAttribute(208, "class", "sc-btn");
                builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextResults));
                builder.AddContent(210, "Earlier outcomes");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n        ");

            builder.OpenElement(212, "details");
            builder.AddAttribute(213, "class", "sc-card");
            builder.OpenElement(214, "summary");
            builder.AddMarkupContent(215, "Website activity · ");
            // The activity block is collapsed by default and shows its count in the summary.
            builder.AddContent(216, data.ActivityLoaded);
            builder.AddContent(217, " records");
            builder.CloseElement();
            builder.OpenElement(218, "p");
            builder.AddAttribute(219, "class", "sc-muted");
            builder.AddContent(220, "Website links referenced in saved tool steps, including observations and failures. A reference is not proof that a page was visited or an action succeeded. Showing ");
            builder.AddContent(221, data.ActivityLoaded);
            builder.AddContent(222, " of ");
            builder.AddContent(223, data.ActivityTotal);
            builder.AddContent(224, " tool records.");
            builder.CloseElement();
            // The message appears for an empty page, but the list element below is still rendered,
            // with no items.
            if (data.Activity.Count == 0)
            {
                builder.AddMarkupContent(225, "<p>No public website references in this page of activity.</p>");
            }
            builder.OpenElement(226, "ol");
            builder.AddAttribute(227, "class", "sc-activity-trail");
            foreach (WebsiteActivity item in data.Activity)
            {
                builder.OpenElement(228, "li");
                // Keys come from each record's Key, so rows match across page changes.
                builder.SetKey(item.Key);
                builder.OpenElement(229, "span");
                builder.AddAttribute(230, "class", "sc-chip");
                builder.AddContent(231, item.Kind);
                builder.CloseElement();
                builder.OpenElement(232, "a");
                builder.AddAttribute(233, "href", item.Url);
                builder.AddAttribute(234, "target", "_blank");
                builder.AddAttribute(235, "rel", "noopener noreferrer");
                builder.AddContent(236, item.Site);
                builder.CloseElement();
                builder.OpenElement(237, "span");
                builder.AddAttribute(238, "class", "sc-muted");
                builder.AddContent(239, "Attempt ");
                builder.AddContent(240, item.Attempt);
                builder.AddMarkupContent(241, " · ");
                builder.AddContent(242, item.AtUtc.ToLocalTime().ToString("MMM d, h:mm tt"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(243, "\n            ");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "sc-row");
            // These buttons follow the same snapshot-driven rule as the outcome pager, with a step
            // of 100.
            if (data.ActivityOffset > 0)
            {
                builder.OpenElement(246, "button");
                builder.AddAttribute(247, "type", "button");
                builder.AddAttribute(248, "class", "sc-btn");
                builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousActivity));
                builder.AddContent(250, "Newer activity");
                builder.CloseElement();
            }
            if (data.MoreActivity)
            {
                builder.OpenElement(251, "button");
                builder.AddAttribute(252, "type", "button");
                builder.AddAttribute(253, "class", "sc-btn");
                builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextActivity));
                builder.AddContent(255, "Earlier activity");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!_loading && _error is null)
        {
            builder.AddMarkupContent(256, "<div class=\"sc-empty\"><h2>Goal not found</h2><p>This goal is unavailable in the current profile.</p></div>");
        }
        builder.CloseElement();
    }
}
