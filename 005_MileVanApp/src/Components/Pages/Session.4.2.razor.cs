/*
 * Renders the session page, choosing one of several screens from the workspace and session state.
 * The screens are: a prompt to open a repository, a spinner while loading, a "session not found"
 * card, a "different repository" card, or the full session view. The full view stacks a header,
 * the background shell strip, a memory toggle, repository prompts, the scrollable transcript, a
 * footer with run status, plan, queue, model controls and the composer, then a compare dialog and
 * optional changes and artifact panels. Everything shown is read from fields of this component
 * such as _session, _runner, _lane and _model, plus the shared App object. Every button and picker
 * reports back through an EventCallback to a method on this component, so each action re-renders
 * the page. Rendering also has one side effect: it sets _recoveryNoticeId on each pass over the
 * transcript.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Components.Chat;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Chat.Components;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Files;
using SydeTor.Coding.Tools.BackgroundShell;
using Microsoft.JSInterop;
using System.Linq;

namespace MileVan.App.Components.Pages;

public partial class Session
{
    /// <summary>
    /// Blazor's renderer calls this each time the component renders. The integer passed to each
    /// builder call is a sequence number the diff uses to match nodes between renders, so a given
    /// call site keeps its number. Numbers inside loops repeat on every iteration by design.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The browser tab title is the session's title, or "Session" while _session is null,
        // followed by a fixed app suffix. For example, a session titled "Fix login" gives "Fix
        // login - " plus the suffix.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, _session?.Title ?? "Session");
            __builder2.AddContent(3, " - Lanverel Code");
        }
        ));
        __builder.CloseComponent();
        // This first gate needs both conditions. If no workspace exists yet but one is being
        // opened, control falls through to the spinner branch below instead of showing this
        // prompt.
        if (App.Workspace is null && !App.IsOpeningWorkspace)
        {
            // Static markup with a plain link to the root route, where a repository can be opened;
            // no component method is involved.
            __builder.AddMarkupContent(4, "<div class=\"sess-empty-page\"><div class=\"sess-card\"><h2>Open a repository</h2>\n            <p>Sessions belong to a repository. Open one to continue.</p>\n            <a class=\"sess-btn sess-btn--primary\" href=\"/\">Open a repository</a></div></div>");
        }
        else
        {
            // Checked before _session, so a session that is still null because loading has not
            // finished shows a spinner instead of the "not found" card.
            if (_loading || App.IsOpeningWorkspace)
            {
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "sess-empty-page");
                __builder.OpenComponent<MileVan.App.Components.Shared.Spinner>(7);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                // Reached only after loading has finished with a workspace present. A null
                // _session here means the lookup produced nothing, and the only action offered is
                // starting a new session.
                if (_session is null)
                {
                    __builder.OpenElement(8, "div");
                    __builder.AddAttribute(9, "class", "sess-empty-page");
                    __builder.OpenElement(10, "div");
                    __builder.AddAttribute(11, "class", "sess-card");
                    __builder.AddMarkupContent(12, "<h2>Session not found</h2>\n            ");
                    __builder.AddMarkupContent(13, "<p>This session no longer exists.</p>\n            ");
                    __builder.OpenElement(14, "button");
                    __builder.AddAttribute(15, "type", "button");
                    __builder.AddAttribute(16, "class", "sess-btn sess-btn--primary");
                    __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NewSessionAsync));
                    __builder.AddContent(18, "New session");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (_runner is null)
                {
                    __builder.OpenElement(19, "div");
                    __builder.AddAttribute(20, "class", "sess-empty-page");
                    __builder.OpenElement(21, "div");
                    __builder.AddAttribute(22, "class", "sess-card");
                    __builder.AddMarkupContent(23, "<h2>Different repository</h2>\n            ");
                    __builder.OpenElement(24, "p");
                    __builder.AddContent(25, "This session belongs to ");
                    __builder.OpenElement(26, "strong");
                    __builder.AddContent(27, AppNavigation.FolderName(_session.RepositoryRoot));
                    __builder.CloseElement();
                    __builder.AddContent(28, ", but ");
                    __builder.OpenElement(29, "strong");
                    __builder.AddContent(30, AppNavigation.FolderName(App.RepositoryRoot ?? ""));
                    __builder.CloseElement();
                    __builder.AddContent(31, " is open.");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(32, "\n            ");
                    __builder.OpenElement(33, "p");
                    __builder.AddAttribute(34, "class", "sess-muted");
                    __builder.AddContent(35, _session.RepositoryRoot);
                    __builder.CloseElement();
                    // _openError is shown only in this card, under the full repository path, so a
                    // failed attempt by OpenSessionRepositoryAsync to switch repositories stays
                    // visible next to the button that retries it.
                    if (_openError is not null)
                    {
                        __builder.OpenElement(36, "p");
                        __builder.AddAttribute(37, "class", "sess-error");
                        __builder.AddContent(38, _openError);
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(39, "button");
                    __builder.AddAttribute(40, "type", "button");
                    __builder.AddAttribute(41, "class", "sess-btn sess-btn--primary");
                    __builder.AddAttribute(42, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenSessionRepositoryAsync));
                    __builder.AddContent(43, "Open ");
                    __builder.AddContent(44, AppNavigation.FolderName(_session.RepositoryRoot));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    // Main layout. The class is "sess-page " with a trailing space when the
                    // changes panel is closed. tabindex -1 makes the div focusable by click or
                    // script without putting it in the Tab order, and key presses from it or its
                    // children bubble to OnPageKeyDown.
                    __builder.OpenElement(45, "div");
                    __builder.AddAttribute(46, "class", "sess-page " + (_showChanges ? "sess-page--changes" : ""));
                    __builder.AddAttribute(47, "tabindex", "-1");
                    __builder.AddAttribute(48, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnPageKeyDown));
                    __builder.OpenElement(49, "div");
                    __builder.AddAttribute(50, "class", "sess-main");
                    // The header gets most of its data straight from _session and _runner on each
                    // render and raises rename, fork, new-session and panel toggles back into this
                    // component.
                    __builder.OpenComponent<MileVan.App.Components.Chat.SessionHeader>(51);
                    __builder.AddComponentParameter(52, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.Title));
                    __builder.AddComponentParameter(53, "RepositoryName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AppNavigation.FolderName(_session.RepositoryRoot)));
                    __builder.AddComponentParameter(54, "RepositoryPath", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.RepositoryRoot));
                    // The header prefers the lane and model the runner reports as active, and
                    // falls back to the page's pending _lane and _model when the runner reports
                    // none.
                    __builder.AddComponentParameter(55, "Lane", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_runner.ActiveLane ?? _lane));
                    __builder.AddComponentParameter(56, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_runner.ActiveModel ?? _model));
                    __builder.AddComponentParameter(57, "ArtifactsOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_showArtifacts));
                    __builder.AddComponentParameter(58, "OnToggleArtifacts", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleArtifacts())));
                    __builder.AddComponentParameter(59, "IsRunning", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_runner.IsRunning));
                    __builder.AddComponentParameter(60, "ChangesOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_showChanges));
                    __builder.AddComponentParameter(61, "ChangeCount", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_changeCount));
                    __builder.AddComponentParameter(62, "OnRename", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, RenameAsync)));
                    __builder.AddComponentParameter(63, "OnToggleChanges", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleChanges())));
                    __builder.AddComponentParameter(64, "OnNewSession", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, NewSessionAsync)));
                    __builder.AddComponentParameter(65, "OnFork", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ForkSessionAsync)));
                    __builder.AddComponentParameter(66, "ForkedFromId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.ForkedFromSessionId));
                    // Forking is offered only when no fork is in progress and the session has no
                    // parent. Any session with a ParentSessionId always sees the fork action as
                    // unavailable.
                    __builder.AddComponentParameter(67, "ForkUnavailable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_forking || _session.ParentSessionId != null));
                    __builder.AddComponentParameter(68, "ParentId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.ParentSessionId));
                    __builder.AddComponentParameter(69, "ParentTitle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_parentTitle));
                    __builder.AddComponentParameter(70, "CreatedUtc", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.DateTime?>(_session.CreatedUtc));
                    __builder.AddComponentParameter(71, "LastActivityUtc", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.DateTime?>(_session.LastActivityUtc));
                    // Recomputed on every render: the child agents of this session, listed with
                    // the true flag, filtered to those IsActive reports as active. With three
                    // children of which one is active, the header receives 1.
                    __builder.AddComponentParameter(72, "ActiveAgents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(App.Agents.Children(_session.Id, true).Count(a => App.Agents.IsActive(a.Id))));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(73, "\n            ");
                    __builder.OpenComponent<MileVan.App.Components.Chat.BackgroundShellStrip>(74);
                    // The shell manager is looked up from the workspace's service provider on each
                    // render. GetService returns null when the type is not registered, and the
                    // null-conditional returns null when there is no workspace, so the strip must
                    // accept a null Manager.
                    __builder.AddComponentParameter(75, "Manager", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SydeTor.Coding.Tools.BackgroundShell.BackgroundShellManager>(App.Workspace?.Services.GetService<SydeTor.Coding.Tools.BackgroundShell.BackgroundShellManager>()));
                    __builder.AddComponentParameter(76, "SessionId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.Id));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(77, "\n            ");
                    __builder.OpenElement(78, "div");
                    __builder.AddAttribute(79, "class", "sess-memory-bar");
                    __builder.OpenElement(80, "label");
                    __builder.AddAttribute(81, "class", "sc-toggle");
                    __builder.AddAttribute(82, "title", "A temporary session neither uses nor adds to what Lanverel Code remembers about you.");
                    __builder.OpenElement(83, "input");
                    __builder.AddAttribute(84, "type", "checkbox");
                    // One-way: the checked state comes from _session.Temporary, and a change goes
                    // to ToggleTemporaryAsync rather than being written back here.
                    __builder.AddAttribute(85, "checked", _session.Temporary);
                    __builder.AddAttribute(86, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ToggleTemporaryAsync));
                    __builder.AddAttribute(87, "aria-label", "Temporary session (memory off)");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(88, "\n                    <span class=\"sc-toggle__track\"></span>");
                    __builder.AddMarkupContent(89, "<span>Temporary (memory off)</span>");
                    __builder.CloseElement();
                    // The "memory is off" notice appears if either the user's personal memory
                    // preference or the app-wide memory option is disabled. Either one alone is
                    // enough.
                    if (!App.Preferences.Current.PersonalMemoryEnabled || !App.MemoryOptions.Enabled)
                    {
                        __builder.AddMarkupContent(90, "<span class=\"sc-muted\">Memory is off. <a href=\"/settings/memory\">Settings &gt; Memory</a></span>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(91, "\n\n            ");
                    // Both repository prompts receive the workspace as-is and decide for
                    // themselves what to show. They sit above the transcript so they stay in view
                    // without scrolling.
                    __builder.OpenComponent<MileVan.App.Components.Chat.RepoHooksPrompt>(92);
                    __builder.AddComponentParameter(93, "Workspace", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MileVan.Hosting.WorkspaceHost>(App.Workspace));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(94, "\n            ");
                    __builder.OpenComponent<MileVan.App.Components.Chat.RepoSettingsPrompt>(95);
                    __builder.AddComponentParameter(96, "Workspace", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MileVan.Hosting.WorkspaceHost>(App.Workspace));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(97, "\n            ");
                    __builder.OpenElement(98, "div");
                    __builder.AddAttribute(99, "class", "sess-body");
                    __builder.OpenComponent<SydeTor.Chat.Components.ChatScrollRegion>(100);
                    // AutoFollow is always on for this region. _scroll receives the instance after
                    // it renders, so it stays null until the full session view has rendered once.
                    __builder.AddComponentParameter(101, "AutoFollow", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                        // The entry list is read once per render. The empty check, the recovery
                        // lookup and the day loop all see the same list.
                        var entries = _runner.Entries;
                        // The welcome card appears only when there are no entries and no notes. A
                        // single note is enough to hide it.
                        if (entries.Count == 0 && _notes.Count == 0)
                        {
                            __builder2.OpenElement(103, "div");
                            __builder2.AddAttribute(104, "class", "sess-welcome");
                            __builder2.OpenElement(105, "div");
                            __builder2.AddAttribute(106, "class", "sess-card");
                            __builder2.AddMarkupContent(107, "<h2>What should I build?</h2>\n                                ");
                            __builder2.AddMarkupContent(108, "<p>Describe a change, a bug, or a question about this repository.</p>\n                                ");
                            __builder2.OpenElement(109, "div");
                            __builder2.AddAttribute(110, "class", "sess-examples");
                            foreach (var example in Examples)
                            {
                                // Each example is copied into its own local before the click
                                // lambda captures it, so every button sends its own text to
                                // UseExampleAsync.
                                var action = example;
                                __builder2.OpenElement(111, "button");
                                __builder2.AddAttribute(112, "type", "button");
                                __builder2.AddAttribute(113, "class", "sess-example");
                                __builder2.AddAttribute(114, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UseExampleAsync(action)));
                                __builder2.AddContent(115, action);
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        // Runs during rendering and stores its result in a field.
                        // FindRecoveryNotice sees the same entries and running state that the loop
                        // below renders, and the value is replaced on every render.
                        _recoveryNoticeId = FindRecoveryNotice(entries, _runner.IsRunning);
                        // currentDay starts as null, so the first entry always gets a separator.
                        // After that, a separator is added only when the local date changes. The
                        // list is not re-sorted here, so if a day reappears after another day, it
                        // gets a second separator.
                        DateTime? currentDay = default;
                        foreach (var entry in entries)
                        {
                            // Dates come from converting each UTC timestamp to the local time zone
                            // of the process running this code. For example, entries at 23:50 and
                            // 00:10 local time fall on two dates and are split by a separator.
                            var entryDay = entry.AtUtc.ToLocalTime().Date;
                            if (currentDay != entryDay)
                            {
                                currentDay = entryDay;
                                __builder2.OpenElement(116, "div");
                                __builder2.AddAttribute(117, "class", "sess-day");
                                __builder2.AddAttribute(118, "role", "separator");
                                __builder2.AddAttribute(119, "aria-label", AppNavigation.DayLabel(entryDay));
                                __builder2.OpenElement(120, "span");
                                __builder2.AddAttribute(121, "class", "sess-day__label");
                                // The tooltip uses the "D" long-date pattern of the current
                                // culture, while the visible text and aria-label come from
                                // AppNavigation.DayLabel for the same date.
                                __builder2.AddAttribute(122, "title", entryDay.ToString("D"));
                                __builder2.AddContent(123, AppNavigation.DayLabel(entryDay));
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                            }
                            // Each entry's markup comes entirely from RenderEntry. This loop adds
                            // only the day separators around it.
                            __builder2.AddContent(124, RenderEntry(entry));
                        }
                        // The "Working…" row needs both a running runner and
                        // ShowWorkingIndicator's agreement for the current entries. Running alone
                        // does not show it.
                        if (_runner.IsRunning && ShowWorkingIndicator(entries))
                        {
                            __builder2.AddMarkupContent(125, "<div class=\"sess-working\"><span class=\"sc-spinner\"></span> Working…</div>");
                        }
                        // Notes render after all entries and the working row. SetKey ties each
                        // ChatNotice to its note Id, so adding or removing a note does not reuse
                        // another note's component. Blazor throws when two siblings share a key,
                        // so the Ids must be unique.
                        foreach (var note in _notes)
                        {
                            __builder2.OpenComponent<SydeTor.Chat.Components.ChatNotice>(126);
                            __builder2.AddComponentParameter(127, "Kind", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(note.Kind));
                            __builder2.AddComponentParameter(128, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(note.Text));
                            __builder2.AddComponentParameter(129, "Details", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(note.Details));
                            __builder2.SetKey(note.Id);
                            __builder2.CloseComponent();
                        }
                    }
                    ));
                    __builder.AddComponentReferenceCapture(130, (__value) => {
                        _scroll = (SydeTor.Chat.Components.ChatScrollRegion)__value;
                    }
                    );
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(131, "\n\n            ");
                    __builder.OpenElement(132, "div");
                    __builder.AddAttribute(133, "class", "sess-footer");
                    // The status strip shows for any JobState other than the exact string "Idle".
                    // A null JobState also passes this pattern test, so the strip shows in that
                    // case too.
                    if (_runner.JobState is not "Idle")
                    {
                        __builder.OpenElement(134, "div");
                        __builder.AddAttribute(135, "class", "sess-job-status");
                        __builder.AddAttribute(136, "role", "status");
                        __builder.OpenElement(137, "span");
                        __builder.AddAttribute(138, "class", "sess-job-status__label");
                        // The spinner is added only while running, but the label from
                        // JobStateLabel shows for every non-idle state, finished or failed states
                        // included.
                        if (_runner.IsRunning)
                        {
                            __builder.AddMarkupContent(139, "<span class=\"sc-spinner\" aria-hidden=\"true\"></span>");
                        }
                        __builder.AddContent(140, JobStateLabel(_runner.JobState));
                        __builder.CloseElement();
                        // The active lane is shown only when the runner reports one. A null lane
                        // adds no element.
                        if (_runner.ActiveLane is { } lane)
                        {
                            __builder.OpenElement(141, "span");
                            __builder.AddAttribute(142, "class", "sess-muted");
                            __builder.AddContent(143, lane);
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(144, "span");
                        __builder.AddAttribute(145, "class", "sess-muted");
                        // Renders as count, " tools · ", then elapsed time from FormatElapsed. For
                        // example, 4 completed calls give "4 tools · " followed by the formatted
                        // duration.
                        __builder.AddContent(146, _runner.CompletedToolCalls);
                        __builder.AddMarkupContent(147, " tools · ");
                        __builder.AddContent(148, SydeTor.Chat.Components.ToolCallSummary.FormatElapsed(_runner.Elapsed));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(149, "\n                        ");
                        __builder.OpenElement(150, "details");
                        __builder.AddAttribute(151, "class", "sess-job-details");
                        __builder.AddMarkupContent(152, "<summary>Run details</summary>\n                            ");
                        __builder.OpenElement(153, "div");
                        __builder.AddAttribute(154, "class", "sess-job-details__body");
                        if (_runner.Phase is { } phase)
                        {
                            __builder.OpenElement(155, "span");
                            __builder.AddContent(156, "Phase: ");
                            __builder.AddContent(157, phase);
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(158, "span");
                        // N0 inserts group separators and drops decimals, so 12345 reads "12,345
                        // reported tokens" in an English culture. A null count shows the
                        // "unavailable" text instead.
                        __builder.AddContent(159, _runner.ReportedTokens is { } tokens ? $"{tokens:N0} reported tokens" : "Token usage unavailable");
                        __builder.CloseElement();
                        if (_runner.ReportedCostUsd is { } cost)
                        {
                            __builder.OpenElement(160, "span");
                            __builder.AddContent(161, "$");
                            // Four fixed decimals, rounded. A cost of 0.01236 shows as "$0.0124
                            // reported cost", and the decimal separator follows the current
                            // culture.
                            __builder.AddContent(162, cost.ToString("0.0000"));
                            __builder.AddContent(163, " reported cost");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // The acceptance label appears only when the runner has an Acceptance
                        // result, and its text comes from AcceptanceLabel for the status.
                        if (_runner.Acceptance is { } acceptance)
                        {
                            __builder.OpenElement(164, "span");
                            __builder.AddContent(165, AcceptanceLabel(acceptance.Status));
                            __builder.CloseElement();
                        }
                        if (_runner.HasInterruptedWork)
                        {
                            __builder.OpenElement(166, "button");
                            __builder.AddAttribute(167, "type", "button");
                            __builder.AddAttribute(168, "class", "sess-btn");
                            __builder.AddAttribute(169, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ContinueInterruptedWork));
                            __builder.AddContent(170, "Continue interrupted work");
                            __builder.CloseElement();
                        }
                        // This resume button needs all three: no run in progress, a paused queue,
                        // and at least one queued message. With 2 queued it reads "· 2 queued,
                        // paused" followed by the button.
                        if (!_runner.IsRunning && _runner.QueuePaused && _runner.QueuedMessages.Count > 0)
                        {
                            __builder.OpenElement(171, "span");
                            __builder.AddAttribute(172, "class", "sess-muted");
                            __builder.AddMarkupContent(173, "· ");
                            __builder.AddContent(174, _runner.QueuedMessages.Count);
                            __builder.AddContent(175, " queued, paused");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(176, "\n                            ");
                            __builder.OpenElement(177, "button");
                            __builder.AddAttribute(178, "type", "button");
                            __builder.AddAttribute(179, "class", "sess-btn");
                            __builder.AddAttribute(180, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResumeQueueAsync));
                            __builder.AddContent(181, "Run queued follow-ups");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // The checklist always renders and receives the runner's Plan and approval
                    // flag as they are. Approval goes through ApprovePlanAsync.
                    __builder.OpenComponent<MileVan.App.Components.Chat.PlanChecklist>(182);
                    __builder.AddComponentParameter(183, "Plan", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SydeTor.Coding.Planning.ConversationPlan>(_runner.Plan));
                    __builder.AddComponentParameter(184, "AwaitingApproval", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_runner.PlanAwaitingApproval));
                    __builder.AddComponentParameter(185, "OnApprove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ApprovePlanAsync())));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(186, "\n                ");
                    // OnEdit is passed as a plain Func returning Task<bool> rather than an
                    // EventCallback, so the child can await whether the edit succeeded. Unlike the
                    // EventCallbacks beside it, invoking it does not by itself re-render this
                    // page.
                    __builder.OpenComponent<MileVan.App.Components.Chat.QueuedMessages>(187);
                    __builder.AddComponentParameter(188, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<MileVan.Hosting.ConversationRunner.QueuedTurn>>(_runner.QueuedMessages));
                    __builder.AddComponentParameter(189, "IsRunning", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_runner.IsRunning));
                    __builder.AddComponentParameter(190, "OnRemove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, RemoveQueued)));
                    __builder.AddComponentParameter(191, "OnEdit", (Func<string, string, System.Threading.Tasks.Task<bool>>)(async (id, t) => await EditQueuedAsync(id, t)));
                    __builder.AddComponentParameter(192, "OnSteer", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SteerQueuedAsync)));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(193, "\n                ");
                    __builder.OpenElement(194, "div");
                    __builder.AddAttribute(195, "class", "session-model-controls");
                    __builder.AddAttribute(196, "role", "group");
                    __builder.AddAttribute(197, "aria-label", "AI for next message");
                    __builder.OpenElement(198, "div");
                    __builder.AddAttribute(199, "class", "sc-field");
                    __builder.AddMarkupContent(200, "<span class=\"sc-field__label\">Provider</span>\n                            ");
                    // The provider picker shows _lane and sends changes to SetLaneAsync. It opens
                    // upward because it sits in the footer.
                    __builder.OpenComponent<MileVan.App.Components.Shared.ProviderPicker>(201);
                    __builder.AddComponentParameter(202, "Label", "Provider for next message");
                    __builder.AddComponentParameter(203, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_lane));
                    __builder.AddComponentParameter(204, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, value => SetLaneAsync(value))));
                    __builder.AddComponentParameter(205, "Lanes", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<SydeTor.Coding.Routing.CodingLane>>(Lanes));
                    __builder.AddComponentParameter(206, "OpenAbove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(207, "\n                        ");
                    __builder.OpenElement(208, "div");
                    __builder.AddAttribute(209, "class", "sc-field");
                    __builder.AddMarkupContent(210, "<span class=\"sc-field__label\">Model</span>");
                    // Keyed by _lane, so changing the provider discards this ModelPicker and
                    // builds a new one instead of reusing it, which clears any state it held for
                    // the old lane. It is disabled while models load.
                    __builder.OpenComponent<MileVan.App.Components.Shared.ModelPicker>(211);
                    __builder.AddComponentParameter(212, "OpenAbove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder.AddComponentParameter(213, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_model));
                    __builder.AddComponentParameter(214, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, value => SaveModelAsync(value))));
                    __builder.AddComponentParameter(215, "Models", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>>(ModelChoices));
                    __builder.AddComponentParameter(216, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_modelsLoading));
                    __builder.SetKey(_lane);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(217, "\n                        ");
                    // Changes from the reasoning picker go through SaveModelAsync, the same path
                    // as the model picker. Its Lane is the first lane whose Name equals _lane, or
                    // the default of CodingLane when none matches.
                    __builder.OpenComponent<MileVan.App.Components.Shared.ReasoningPicker>(218);
                    __builder.AddComponentParameter(219, "Model", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_model));
                    __builder.AddComponentParameter(220, "ModelChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, value => SaveModelAsync(value))));
                    __builder.AddComponentParameter(221, "Lane", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SydeTor.Coding.Routing.CodingLane>(Lanes.FirstOrDefault(l => l.Name == _lane)));
                    __builder.AddComponentParameter(222, "Workspace", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MileVan.Hosting.WorkspaceHost>(App.Workspace));
                    __builder.AddComponentParameter(223, "Models", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<SydeTor.Abstractions.LlmRouting.LlmCatalogModel>>(_modelDetails));
                    __builder.AddComponentParameter(224, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_modelsLoading));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(225, "\n                        ");
                    __builder.OpenElement(226, "button");
                    __builder.AddAttribute(227, "type", "button");
                    __builder.AddAttribute(228, "class", "sess-btn");
                    // Disabling the refresh button while _modelsLoading is true stops a second
                    // refresh from starting on top of one already in progress.
                    __builder.AddAttribute(229, "disabled", _modelsLoading);
                    __builder.AddAttribute(230, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshModelsAsync));
                    __builder.AddAttribute(231, "aria-label", "Refresh models");
                    __builder.AddContent(232, "Refresh models");
                    __builder.CloseElement();
                    // The comparison with true treats a null _session or a null Selection as
                    // false, so the note appears only when a selection exists and is marked
                    // user-selected.
                    if (_session?.Selection?.UserSelected == true)
                    {
                        __builder.AddMarkupContent(233, "<span class=\"sess-muted\" title=\"Messages start with your choice. If it refuses, handoff follows your settings. Use /auto to let Lanverel Code choose the starting model.\">Starts with your choice</span>");
                    }
                    // The model source text, the loading status and the error notice are
                    // independent. Any combination of them can show at once.
                    if (_modelSource is not null)
                    {
                        __builder.OpenElement(234, "span");
                        __builder.AddAttribute(235, "class", "sess-muted");
                        __builder.AddContent(236, _modelSource);
                        __builder.CloseElement();
                    }
                    if (_modelsLoading)
                    {
                        __builder.AddMarkupContent(237, "<span class=\"sess-muted\" role=\"status\">Loading models…</span>");
                    }
                    // Only a fixed sentence is visible. The raw _modelError text is kept in the
                    // tooltip, and typed model IDs are still accepted by the pickers.
                    if (_modelError is not null)
                    {
                        __builder.OpenElement(238, "span");
                        __builder.AddAttribute(239, "class", "sess-muted");
                        __builder.AddAttribute(240, "title", _modelError);
                        __builder.AddContent(241, "Model list unavailable; custom IDs still work.");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(242, "\n                ");
                    // The attachment intake wraps the composer. While the intake reports busy
                    // through BusyChanged, _attachmentsBusy is true and the composer is disabled.
                    // The EventCallback re-renders this page, so the Disabled change takes effect.
                    __builder.OpenComponent<MileVan.App.Components.Chat.AttachmentIntake>(243);
                    __builder.AddComponentParameter(244, "SessionId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(SessionId));
                    __builder.AddComponentParameter(245, "BusyChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, (bool value) => {
                        _attachmentsBusy = value;
                    }
                    )));
                    __builder.AddComponentParameter(246, "OnOpen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OpenArtifact)));
                    __builder.AddComponentParameter(247, "Files", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<SydeTor.Coding.Files.CodingAttachment>>(_attachments));
                    // Two-way binding: the intake reports a new attachment list and _attachments
                    // is replaced with it. HasAttachments below is derived from that list's Count.
                    __builder.AddComponentParameter(248, "FilesChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Collections.Generic.IReadOnlyList<SydeTor.Coding.Files.CodingAttachment>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.IReadOnlyList<SydeTor.Coding.Files.CodingAttachment>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _attachments = __value, _attachments))));
                    __builder.AddAttribute(249, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                        __builder2.OpenComponent<SydeTor.Chat.Components.ChatComposer>(250);
                        __builder2.AddComponentParameter(251, "HasAttachments", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((_attachments.Count > 0)));
                        __builder2.AddComponentParameter(252, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_attachmentsBusy));
                        __builder2.AddComponentParameter(253, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_draft));
                        __builder2.AddComponentParameter(254, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnDraftChanged)));
                        // Placeholder and send label follow three states. Idle shows "Send". While
                        // running, a _sendMode of exactly "steer" shows "Steer now", and any other
                        // value, including "queue", shows "Queue".
                        __builder2.AddComponentParameter(255, "Placeholder", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_runner.IsRunning
                            ? _sendMode == "steer" ? "Correct the current task…" : "Queue a follow-up…"
                            : "Ask Lanverel Code to work on this repository"));
                        __builder2.AddComponentParameter(256, "IsRunning", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_runner.IsRunning));
                        __builder2.AddComponentParameter(257, "ShowSendWhileRunning", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.AddComponentParameter(258, "SendLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_runner.IsRunning ? _sendMode == "steer" ? "Steer now" : "Queue" : "Send"));
                        __builder2.AddComponentParameter(259, "OnSend", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnSendAsync)));
                        __builder2.AddComponentParameter(260, "OnStop", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, StopAsync)));
                        __builder2.AddComponentParameter(261, "SlashCommands", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<SydeTor.Chat.Components.SlashCommand>>(SlashCommands));
                        // The dictate button finds its input with the CSS selector
                        // ".chat-composer__input", so it works only while the composer's text box
                        // carries that class.
                        __builder2.AddAttribute(262, "Toolbar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<SydeTor.Chat.Components.DictateButton>(263);
                            __builder3.AddComponentParameter(264, "TargetSelector", ".chat-composer__input");
                            __builder3.AddComponentParameter(265, "Class", "sess-dictate");
                            __builder3.CloseComponent();
                            // The delivery selector is shown only while running. It is bound to
                            // _sendMode with a binder on change, and nothing here resets _sendMode
                            // when the run ends.
                            if (_runner.IsRunning)
                            {
                                __builder3.OpenElement(266, "select");
                                __builder3.AddAttribute(267, "class", "sess-lane-select");
                                __builder3.AddAttribute(268, "aria-label", "Follow-up delivery");
                                __builder3.AddAttribute(269, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_sendMode));
                                __builder3.AddAttribute(270, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _sendMode = __value, _sendMode));
                                __builder3.SetUpdatesAttributeName("value");
                                __builder3.OpenElement(271, "option");
                                __builder3.AddAttribute(272, "value", "queue");
                                __builder3.AddContent(273, "Queue after current work");
                                __builder3.CloseElement();
                                __builder3.AddMarkupContent(274, "\n                                ");
                                __builder3.OpenElement(275, "option");
                                __builder3.AddAttribute(276, "value", "steer");
                                __builder3.AddContent(277, "Interrupt and steer now");
                                __builder3.CloseElement();
                                __builder3.CloseElement();
                            }
                            __builder3.OpenElement(278, "button");
                            __builder3.AddAttribute(279, "type", "button");
                            // The Plan first button reflects _runner.PlanMode in both its class
                            // and aria-pressed, and a click goes to TogglePlanMode.
                            __builder3.AddAttribute(280, "class", "sess-btn " + (_runner.PlanMode ? "sess-btn--active" : ""));
                            __builder3.AddAttribute(281, "aria-pressed", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_runner.PlanMode ? "true" : "false"));
                            __builder3.AddAttribute(282, "title", _runner.PlanMode
                                        ? "Plan first is on: the agent investigates read-only and proposes a plan before changing anything."
                                        : "Ask the agent to investigate read-only and propose a plan before changing anything.");
                            __builder3.AddAttribute(283, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => TogglePlanMode()));
                            __builder3.AddContent(284, "Plan first");
                            __builder3.CloseElement();
                            // The permission mode is read from the preferences on each render. The
                            // "on" style applies to every mode except Auto. The label maps
                            // AskRisky and Ask by name, and every other value shows "Auto".
                            var permissionMode = App.Preferences.Current.Mode;
                            __builder3.OpenElement(285, "button");
                            __builder3.AddAttribute(286, "type", "button");
                            __builder3.AddAttribute(287, "class", "sess-approval " + (permissionMode == SydeTor.Coding.Permissions.CodingPermissionMode.Auto ? "" : "sess-approval--on"));
                            __builder3.AddAttribute(288, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CyclePermissionMode()));
                            // The tooltip joins the description from Settings.ModeNote for the
                            // current mode with a fixed sentence pointing to Settings for allow
                            // and deny rules.
                            __builder3.AddAttribute(289, "title", Settings.ModeNote(permissionMode) + " Click to change; allow and deny rules are in Settings.");
                            __builder3.AddContent(290, permissionMode switch
                            {
                                SydeTor.Coding.Permissions.CodingPermissionMode.AskRisky => "Ask risky",
                                SydeTor.Coding.Permissions.CodingPermissionMode.Ask => "Ask",
                                _ => "Auto"
                            });
                            __builder3.CloseElement();
                        }));
                        __builder2.AddAttribute(291, "Hint", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            // The hint changes only in the steer case. Idle or queue mode shows
                            // the keyboard shortcuts line.
                            __builder3.AddContent(292, _runner.IsRunning && _sendMode == "steer"
                                ? "Steer now stops the current turn, then resumes with your correction and saved tool results."
                                : "Enter to send · Shift+Enter newline · Esc to stop · /help for commands");
                        }
                        ));
                        __builder2.AddComponentReferenceCapture(293, (__value) => {
                            _composer = (SydeTor.Chat.Components.ChatComposer)__value;
                        }
                        );
                        __builder2.CloseComponent();
                    }
                    ));
                    // Keyed by SessionId, so moving to another session rebuilds the intake and the
                    // composer inside it instead of reusing them. Any draft or attachment state
                    // held inside those components is cleared.
                    __builder.SetKey(SessionId);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(294, "\n\n        ");
                    // The compare dialog always renders, hidden or not, so _compare is available
                    // to other methods of the page. A started comparison is passed to
                    // RunComparisonAsync.
                    __builder.OpenComponent<MileVan.App.Components.Shared.ModelCompareDialog>(295);
                    __builder.AddComponentParameter(296, "Lanes", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<SydeTor.Coding.Routing.CodingLane>>(Lanes));
                    __builder.AddComponentParameter(297, "OnStart", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<MileVan.Hosting.ModelCompareStart>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MileVan.Hosting.ModelCompareStart>(this, RunComparisonAsync)));
                    __builder.AddComponentReferenceCapture(298, (__value) => {
                        _compare = (MileVan.App.Components.Shared.ModelCompareDialog)__value;
                    }
                    );
                    __builder.CloseComponent();
                    // The changes panel exists only while _showChanges is true. RefreshToken
                    // passes _refreshToken down, and count updates go to OnChangeCount.
                    if (_showChanges)
                    {
                        __builder.OpenComponent<SydeTor.Chat.Components.ChangesPanel>(299);
                        __builder.AddComponentParameter(300, "Source", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SydeTor.Chat.Components.IChangesSource>(ChangesSource));
                        __builder.AddComponentParameter(301, "RefreshToken", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_refreshToken));
                        __builder.AddComponentParameter(302, "Class", "sess-changes");
                        __builder.AddComponentParameter(303, "ButtonClass", "sess-btn");
                        __builder.AddComponentParameter(304, "OnClose", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleChanges())));
                        __builder.AddComponentParameter(305, "OnCountChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, OnChangeCount)));
                        // A template per changed file. Its single icon button opens that file's
                        // Path through OpenArtifact, the same method the attachment intake uses.
                        __builder.AddAttribute(306, "FileActions", (Microsoft.AspNetCore.Components.RenderFragment<SydeTor.Chat.Components.ChangedFile>)((file) => (__builder2) => {
                            __builder2.OpenElement(307, "button");
                            __builder2.AddAttribute(308, "type", "button");
                            __builder2.AddAttribute(309, "class", "sess-iconbtn");
                            __builder2.AddAttribute(310, "title", "Open in editor");
                            __builder2.AddAttribute(311, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenArtifact(file.Path)));
                            __builder2.AddAttribute(312, "aria-label", "Open in editor");
                            __builder2.OpenElement(313, "svg");
                            __builder2.AddAttribute(314, "viewBox", "0 0 16 16");
                            __builder2.AddAttribute(315, "aria-hidden", "true");
                            __builder2.AddMarkupContent(316, "<rect x=\"1.8\" y=\"2\" width=\"12.4\" height=\"11.6\" rx=\"1.6\"></rect><path d=\"M5 2v11.6 M5.9 5h6.1 M5.9 8h6.1 M5.9 11h6.1\"></path>");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        ));
                        __builder.CloseComponent();
                    }
                    // The artifact panel is keyed by the session's repository root, so a different
                    // root rebuilds it. The file it displays comes from _artifactPath.
                    if (_showArtifacts)
                    {
                        __builder.OpenComponent<MileVan.App.Components.Chat.ArtifactPanel>(316);
                        __builder.AddComponentParameter(317, "RepositoryRoot", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_session.RepositoryRoot));
                        __builder.AddComponentParameter(318, "FilePath", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_artifactPath));
                        __builder.AddComponentParameter(319, "OnClose", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ToggleArtifacts())));
                        __builder.SetKey(_session.RepositoryRoot);
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                }
            }
        }
    }
}
