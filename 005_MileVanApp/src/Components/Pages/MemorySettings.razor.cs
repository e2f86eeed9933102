/*
 * Backs the memory settings page, shown either on its own route or embedded in another settings
 * view. It lets the user view and edit the personal memory inventory, switch two preferences,
 * handle pending suggestions, and apply or discard repository memory proposals. OnInitializedAsync
 * subscribes to AppState.Changed and loads both the inventory and the proposal list. Later change
 * signals reload only the proposals, through a small lock-free state machine that collapses bursts
 * of signals. Memory and proposal mutations run their store call through Task.Run, record the
 * outcome through Show, and then reload the affected list. BuildRenderTree draws everything by
 * hand from the private fields, and _busy disables most action buttons while a mutation is in
 * flight.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.App.Components.Shared;
using MileVan.Hosting;
using SydeTor.LlmRouting;
using SydeTor.PersonalMemory;
using SydeTor.Coding.Memory;

namespace MileVan.App.Components.Pages;

/// <summary>
/// Settings > Memory: what the assistant remembers about the user (personal
/// memory) and what it proposes to the repository's own memory (repo memory).
///
/// Personal memory is inspectable and editable by design, since it shapes the
/// context of every future turn.
/// </summary>
[Route("/settings/memory")]
public class MemorySettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Proposals for the current repository as last read. The list is replaced wholesale on each
    /// successful read, emptied when no repository is open, and left as it is when a read fails.
    /// </summary>
    private List<RepoMemoryProposal> _proposals = new();

    /// <summary>
    /// Shared source for the memory store, proposal store, preferences, paths, scope and repository
    /// root used throughout this component. Its Changed event drives the proposal refreshes.
    /// </summary>
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>True when hosted as a Settings tab (no surrounding top bar).</summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>
    /// Null until the first successful read. While it is null, the memory card shows either
    /// _loadError or a spinner. A later failed read keeps the previously loaded inventory on
    /// screen.
    /// </summary>
    private MemoryInventory? _inventory;
    private string? _loadError;
    /// <summary>
    /// Set for the duration of a mutation. Rendering uses it to disable the toggles and most
    /// buttons, so a second action is not offered until the first one completes.
    /// </summary>
    private bool _busy;
    private bool _showHistory;
    private bool _showClosedProposals;
    /// <summary>
    /// Id of the single fact currently shown as an editable textarea, or null. Only one row can be
    /// in edit mode at a time, and starting another edit overwrites _editText.
    /// </summary>
    private string? _editing;
    private string _editText = "";
    /// <summary>
    /// Id of the fact whose Forget button has been pressed once. That row then shows "Forget
    /// permanently" and "Keep" in place of Forget, which makes deletion a two-step action.
    /// </summary>
    private string? _confirmForget;
    /// <summary>
    /// Last outcome text, shown in the notice at the top of the page. It stays until the next Show
    /// replaces it, and _messageIsError picks the error or info style.
    /// </summary>
    private string? _message;
    private bool _messageIsError;

    protected override async Task OnInitializedAsync()
    {
        // Paired with the unsubscribe in Dispose, so a component that has left the page no longer
        // receives signals.
        State.Changed += OnChanged;
        // The initial load reads both the inventory and the proposals, whereas later Changed
        // signals refresh only the proposals.
        await RefreshAsync();
    }

    /// <summary>
    /// Stored as an int in _refreshState so Interlocked can switch it. Idle means no refresh is
    /// active. Running means a refresh loop is active. Pending means a signal arrived during that
    /// loop and one more pass is owed.
    /// </summary>
    private enum RefreshState
    {
        Idle = 0,
        Running = 1,
        Pending = 2,
    }

    /// <summary>
    /// Touched only through Interlocked calls. It starts at 0, which is Idle.
    /// </summary>
    private int _refreshState;

    private void OnChanged()
    {
        // InvokeAsync runs the refresh and its StateHasChanged on the component's dispatcher,
        // whatever thread raises Changed. The returned task is discarded, so failures are handled
        // inside RefreshOnChangeAsync itself.
        _ = InvokeAsync(RefreshOnChangeAsync);
    }

    private async Task RefreshOnChangeAsync()
    {
        // One refresh at a time; repeated AppState signals while a turn is
        // running collapse into one follow-up refresh instead of a queue of them.
        if (Interlocked.CompareExchange(ref _refreshState, (int)RefreshState.Running, (int)RefreshState.Idle) != (int)RefreshState.Idle)
        {
            // The active loop sees Pending at its end check and runs one more pass. Several
            // signals during one pass all write the same Pending value, so together they produce
            // just one extra pass.
            Interlocked.Exchange(ref _refreshState, (int)RefreshState.Pending);
            return;
        }

        try
        {
            // How the end check works: if the state is still Running (no new signal), it becomes
            // Idle and the loop exits. If the state is Pending, the compare against Running fails
            // and leaves it unchanged; the returned Pending continues the loop, and the next pass
            // sets Running again.
            do
            {
                // Reset to Running at the top of each pass, so a signal that arrives during this
                // pass sets Pending again and is not lost.
                Interlocked.Exchange(ref _refreshState, (int)RefreshState.Running);
                await RefreshProposalsAsync();
                // An explicit render is needed here because this method runs through InvokeAsync
                // rather than as an event callback, so no render follows it on its own.
                StateHasChanged();

                // While a turn runs, each pass waits a second before its end check. Signals
                // arriving in that second fold into the next pass, so refreshes happen at most
                // about once a second. If nothing signalled during the wait, the loop still ends.
                if (State.AnyTurnRunning)
                {
                    // Heartbeat while a turn runs.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
            while (Interlocked.CompareExchange(ref _refreshState, (int)RefreshState.Idle, (int)RefreshState.Running) == (int)RefreshState.Pending);
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile("Memory settings refresh failed: " + ex.Message);
            // Resetting to Idle lets the next Changed signal start a fresh loop. If the state
            // stayed Running or Pending, every later signal would only set Pending, with no loop
            // left to consume it.
            Interlocked.Exchange(ref _refreshState, (int)RefreshState.Idle);
        }
    }

    /// <summary>
    /// Reloads both the inventory and the proposals. It is used at startup, by the Refresh button,
    /// after the memory toggle, and after every RunAsync mutation.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            // Cleared first so that an earlier error does not linger after a successful read.
            _loadError = null;
            // Task.Run moves the store read off the renderer's thread. The scope comes from
            // AppState on every call, so the read follows the current MemoryScope.
            _inventory = await Task.Run(() => State.Memory.GetInventoryAsync(State.MemoryScope));
        }
        catch (Exception ex)
        {
            // _inventory is not cleared here. If an inventory was loaded earlier, it stays on
            // screen, and this text is shown only while _inventory is null.
            _loadError = "Could not read memory: " + ex.Message;
        }

        // Proposals are loaded even when the inventory read failed, since they come from a
        // separate store.
        await RefreshProposalsAsync();
    }

    private async Task RefreshProposalsAsync()
    {
        // Read once into a local, so the null check and the lambda below use the same root even if
        // AppState switches repository during the await.
        var root = State.RepositoryRoot;
        if (root is null)
        {
            // With no repository there are no proposals, and the render shows an "open a
            // repository" hint instead of the list.
            _proposals = new();
            return;
        }

        try
        {
            // _showClosedProposals is passed through, so the store decides whether applied and
            // discarded proposals are included.
            var list = await Task.Run(() => State.RepoMemoryProposals.ListAsync(root, _showClosedProposals));
            _proposals = list.ToList();
        }
        catch (Exception ex)
        {
            // A failed read leaves the previous _proposals in place and reports the error through
            // the page notice.
            Show("Could not read proposals: " + ex.Message, error: true);
        }
    }

    private async Task ToggleEnabledAsync(ChangeEventArgs e)
    {
        // Anything other than a boxed true counts as off, so a null or non-bool value turns memory
        // off.
        var enabled = e.Value is bool b && b;
        // The preference is persisted through Update off the render thread. The checkbox reads
        // State.Preferences.Current on the next render, so no local field mirrors the setting.
        await Task.Run(() => State.Preferences.Update(p => p.PersonalMemoryEnabled = enabled));
        Show(enabled
            ? "Memory is on."
            : "Memory is off: nothing new is learned or recalled. Stored memories remain until you forget them.",
            error: false);
        // Reloaded after the change, so the card shows what the store reports with the new setting
        // in place.
        await RefreshAsync();
    }

    private async Task ToggleContextEngineAsync(ChangeEventArgs e)
    {
        var enabled = e.Value is bool b && b;
        await Task.Run(() => State.Preferences.Update(p => p.ContextEngineEnabled = enabled));
        Show(enabled
            ? "Context engine is on: markdown files, skills, past chats, and matching files will be searched on each turn."
            : "Context engine is off: no context packs or scans will run on turns.",
            error: false);
        // Unlike the memory toggle, there is no reload here. This preference takes effect on later
        // turns, and StateHasChanged only redraws the notice and the checkbox.
        StateHasChanged();
    }

    /// <summary>
    /// Copies the stored text into _editText as the starting draft and drops any pending forget
    /// confirmation. Only one fact can be in edit mode because _editing holds a single id.
    /// </summary>
    private void StartEdit(MemoryFact fact)
    {
        _editing = fact.Id;
        _editText = fact.Text;
        _confirmForget = null;
    }

    /// <summary>
    /// Used both by the Cancel button and as the after-success step of SaveEditAsync.
    /// </summary>
    private void CancelEdit()
    {
        _editing = null;
        _editText = "";
    }

    /// <summary>
    /// fact.Version is the version that was on screen, and a mismatch comes back as a Conflict
    /// outcome. On failure the edit box stays open with the draft, because CancelEdit runs only
    /// after success.
    /// </summary>
    private Task SaveEditAsync(MemoryFact fact)
    {
        return RunAsync(
            () => State.Memory.EditAsync(State.MemoryScope, fact.Id, fact.Version, _editText),
            "Saved. The previous wording is kept in history.",
            after: CancelEdit);
    }

    /// <summary>
    /// Sends the inverse of the displayed Suppressed flag. The message is chosen from the state
    /// before the flip, so unsuppressing a suppressed fact shows "Agents may bring this up again."
    /// </summary>
    private Task ToggleSuppressedAsync(MemoryFact fact)
    {
        return RunAsync(
            () => State.Memory.SetSuppressedAsync(State.MemoryScope, fact.Id, fact.Version, !fact.Suppressed),
            fact.Suppressed
                ? "Agents may bring this up again."
                : "Agents won't bring this up. It stays listed here.");
    }

    /// <summary>
    /// Reached only from the "Forget permanently" button, which is the second step after Forget has
    /// set _confirmForget. On success the confirmation is cleared.
    /// </summary>
    private Task ForgetAsync(MemoryFact fact)
    {
        return RunAsync(
            () => State.Memory.ForgetAsync(State.MemoryScope, fact.Id, fact.Version),
            "Forgotten, with its history. It won't be learned again unless you ask.",
            after: () => _confirmForget = null);
    }

    /// <summary>
    /// Suggestions are confirmed or dismissed by Id and Version, the same way facts are mutated,
    /// and both go through RunAsync with its reload.
    /// </summary>
    private Task ConfirmAsync(MemoryClaim claim)
    {
        return RunAsync(
            () => State.Memory.ConfirmSuggestionAsync(State.MemoryScope, claim.Id, claim.Version),
            "Confirmed.");
    }

    private Task DismissAsync(MemoryClaim claim)
    {
        return RunAsync(
            () => State.Memory.DismissSuggestionAsync(State.MemoryScope, claim.Id, claim.Version),
            "Dismissed. It won't be suggested again.");
    }

    /// <summary>
    /// Runs one mutation off the UI thread and reports the outcome, refreshing
    /// the list so the screen always shows what is actually stored.
    /// </summary>
    private async Task RunAsync(Func<Task<MemoryEditResult>> action, string success, Action? after = null)
    {
        // _busy is set before the first await. The render Blazor performs when an event handler
        // yields can then show the buttons disabled while the store call runs.
        _busy = true;
        try
        {
            // Task.Run given a Func returning Task of T unwraps the inner task, so r is the
            // store's result, not a nested task.
            var r = await Task.Run(action);
            // The after step runs only on success, so a failed save keeps its edit box and a
            // failed forget keeps its confirmation.
            if (r.Succeeded)
            {
                Show(success, error: false);
                after?.Invoke();
            }
            else
            {
                // Example: a Conflict with Detail "x" yields "This memory changed since it was
                // shown; refreshed. x". Any other unsuccessful outcome shows its Detail, or "Not
                // changed." when Detail is null.
                var text = r.Outcome switch
                {
                    MemoryEditOutcome.Conflict => "This memory changed since it was shown; refreshed. " + r.Detail,
                    MemoryEditOutcome.NotFound => "This memory no longer exists; refreshed.",
                    _ => r.Detail ?? "Not changed.",
                };
                Show(text, error: true);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the store become a notice instead of escaping the event handler.
            Show("Could not update memory: " + ex.Message, error: true);
        }
        finally
        {
            // Cleared in finally, so a failure or exception never leaves the buttons disabled.
            _busy = false;
        }

        // The reload runs on success, failure and exception alike. The "refreshed" wording in the
        // conflict and not-found messages relies on this.
        await RefreshAsync();
    }

    private async Task ApplyProposalAsync(RepoMemoryProposal proposal)
    {
        _busy = true;
        try
        {
            // With no workspace open, a default RepoMemoryOptions is used.
            var options = State.Workspace?.CodingOptions.RepoMemory ?? new RepoMemoryOptions();
            // RepoMemoryProposals here is the static helper type, given the store instance from
            // AppState along with the displayed Id and Version of the proposal.
            var result = await Task.Run(() =>
                RepoMemoryProposals.ApplyAsync(State.RepoMemoryProposals, proposal.Id, proposal.Version, options));
            // The helper's Message is shown either way; Ok only selects the error or info style.
            Show(result.Message, error: !result.Ok);
        }
        catch (Exception ex)
        {
            Show("Could not apply: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }

        // Only the proposal list is reloaded; the personal memory inventory is not touched by this
        // action.
        await RefreshProposalsAsync();
    }

    /// <summary>
    /// Follows the same flow as ApplyProposalAsync, but without options: busy flag, off-thread
    /// call, message, then a proposal reload.
    /// </summary>
    private async Task DiscardProposalAsync(RepoMemoryProposal proposal)
    {
        _busy = true;
        try
        {
            var result = await Task.Run(() =>
                RepoMemoryProposals.DiscardAsync(State.RepoMemoryProposals, proposal.Id, proposal.Version));
            Show(result.Message, error: !result.Ok);
        }
        catch (Exception ex)
        {
            Show("Could not discard: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }

        await RefreshProposalsAsync();
    }

    /// <summary>
    /// Builds the muted source line for a fact from up to three parts: the trust label for its
    /// authority, where its newest evidence came from, and a short local date.
    /// </summary>
    private static string SourceLabel(MemoryFact fact)
    {
        // The newest evidence is the one worth showing ("this is where it last
        // came from"); the full history is not surfaced in this screen.
        var evidence = fact.Evidence.OrderByDescending(e => e.ObservedAt).FirstOrDefault();
        // Example: with newest evidence of kind "import", the line reads the trust label, then
        // "from import", then the date, joined by " · ". When there is no evidence, FirstOrDefault
        // gives null, the kind part is dropped, and the date falls back to fact.UpdatedAt.
        var parts = new[]
        {
            MemoryTrust.Label(fact.Authority),
            evidence?.SourceKind switch
            {
                "chat-turn" => "from a Lanverel Code chat",
                "memory-control" => "edited here",
                null => null,
                var kind => "from " + kind,
            },
            (evidence?.ObservedAt ?? fact.UpdatedAt).LocalDateTime.ToString("d"),
        };

        // Null or blank parts are removed before joining, so no doubled separators appear, for
        // example when the trust label is empty.
        return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Maps states to chip text. Active and any unlisted value fall to "Current", though the render
    /// shows a chip only for non-Active items.
    /// </summary>
    private static string StateLabel(MemoryItemState state) => state switch
    {
        MemoryItemState.Suppressed => "Not brought up",
        MemoryItemState.Superseded => "Replaced",
        MemoryItemState.Expired => "Expired",
        _ => "Current",
    };

    /// <summary>Classifies a git-style diff line for coloring; the file headers
    /// (<c>+++</c>/<c>---</c>) must not take the add/remove color.</summary>
    private static string DiffClass(string line)
    {
        // The header check must run first, because "+++ b/file" would otherwise match the single
        // '+' test and be coloured as an addition. Examples: "+x" gives sc-diff__add, "@@ -1 +1
        // @@" gives sc-diff__hunk, and a context line " x" gives the empty class.
        if (line.StartsWith("+++", StringComparison.Ordinal) || line.StartsWith("---", StringComparison.Ordinal))
            return "sc-diff__file";
        if (line.StartsWith('+')) return "sc-diff__add";
        if (line.StartsWith('-')) return "sc-diff__del";
        return line.StartsWith("@@", StringComparison.Ordinal) ? "sc-diff__hunk" : "";
    }

    /// <summary>
    /// Only stores the text. It appears on the next render, which follows the enclosing event
    /// handler or an explicit StateHasChanged.
    /// </summary>
    private void Show(string message, bool error)
    {
        _message = message;
        _messageIsError = error;
    }

    public void Dispose()
    {
        // Detaches the handler attached in OnInitializedAsync, so AppState stops calling OnChanged
        // once this component is gone.
        State.Changed -= OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When embedded in the Settings tabs, the page title and top bar are skipped and the
        // wrapper gets a different class.
        if (!Embedded)
        {
            // Sequence numbers are fixed literals per source position, as the render-tree diff
            // expects. They repeat across loop iterations, so each new element added to this
            // method needs its own number.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, "Memory - ");
                title.AddContent(3, DesktopHost.ApplicationTitle);
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", Embedded ? "sc-settings-memory" : "sc-page");

        if (!Embedded)
        {
            builder.AddMarkupContent(6, "<header class=\"sc-topbar\"><div><h1 class=\"sc-topbar__title\">Memory</h1>\n            <p class=\"sc-topbar__copy\">What Lanverel Code remembers about you across sessions, and changes agents proposed to this repository's own memory.</p></div>\n        <div class=\"sc-topbar__actions\"><a class=\"sc-btn\" href=\"/settings\">Back to settings</a></div></header>");
        }

        // Renders the notice from the last Show. role="status" lets assistive technology announce
        // it.
        if (_message is not null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sc-notice " + (_messageIsError ? "sc-notice--error" : "sc-notice--info"));
            builder.AddAttribute(9, "role", "status");
            builder.AddContent(10, _message);
            builder.CloseElement();
        }

        // Personal memory on/off.
        builder.OpenElement(11, "section");
        builder.AddAttribute(12, "class", "sc-card");
        builder.AddMarkupContent(13, "<h2 class=\"sc-card__title\">Remember things about me</h2>\n        ");
        builder.AddMarkupContent(14, "<p class=\"sc-card__copy\">\n            When this is on, Lanverel Code learns lasting facts from what you type (how you like to work, your preferences, recurring projects)\n            and gives agents a short profile at the start of each turn. It never learns from repository files, tool output or web pages,\n            never stores passwords or keys, and anything an agent only inferred waits for your confirmation below.\n            Turn a session into a temporary one from its header to keep that session out of memory.\n        </p>");
        // Installation-level switch from MemoryOptions. The per-user toggle below is still
        // rendered and still writes the preference.
        if (!State.MemoryOptions.Enabled)
        {
            builder.AddMarkupContent(15, "<div class=\"sc-notice sc-notice--error\" role=\"alert\">Memory is turned off for this installation (<span class=\"sc-mono\">PersonalMemory:Enabled</span> in settings.json). What was stored is still listed below and can be deleted.</div>");
        }
        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "sc-toggle");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "checkbox");
        // Bound one way from the preferences. Changes go through ToggleEnabledAsync, which
        // persists them and re-renders, so the box always shows the stored value.
        builder.AddAttribute(20, "checked", State.Preferences.Current.PersonalMemoryEnabled);
        builder.AddAttribute(21, "disabled", _busy);
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleEnabledAsync));
        builder.AddAttribute(23, "aria-label", "Remember things about me");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            <span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(25, "<span>Remember things about me</span>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");
        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "sc-muted");
        builder.AddContent(29, "Stored only on this computer in ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "sc-mono");
        builder.AddContent(32, State.Paths.PersonalMemoryPath);
        builder.CloseElement();
        builder.AddContent(33, ".");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n    ");

        // Context engine on/off.
        builder.OpenElement(35, "section");
        builder.AddAttribute(36, "class", "sc-card");
        builder.AddMarkupContent(37, "<h2 class=\"sc-card__title\">Context engine</h2>\n        ");
        builder.AddMarkupContent(38, "<p class=\"sc-card__copy\">\n            Searches your repository's markdown docs (<span class=\"sc-mono\">MEMORY.md</span>, <span class=\"sc-mono\">memory/*.md</span>, <span class=\"sc-mono\">docs/*.md</span>),\n            skills (<span class=\"sc-mono\">SKILL.md</span>), saved chats, and matching workspace files into a compact, cited brief on each turn.\n            Changes to <span class=\"sc-mono\">.md</span> files are picked up automatically on the next turn.\n            Turn this off to run without Context Engine retrieval and compare results side by side.\n        </p>");
        // Without a workspace the configuration check defaults to enabled, so the warning appears
        // only when a workspace is open and its configuration disables the engine.
        if (!(State.Workspace?.CodingOptions.ContextEngine.Enabled ?? true))
        {
            builder.AddMarkupContent(39, "<div class=\"sc-notice sc-notice--error\" role=\"alert\">Context engine is turned off in configuration (<span class=\"sc-mono\">Coding:ContextEngine:Enabled</span>).</div>");
        }
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "sc-toggle");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "type", "checkbox");
        // Same one-way pattern as the memory toggle, with ToggleContextEngineAsync persisting the
        // change.
        builder.AddAttribute(44, "checked", State.Preferences.Current.ContextEngineEnabled);
        builder.AddAttribute(45, "disabled", _busy);
        builder.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleContextEngineAsync));
        builder.AddAttribute(47, "aria-label", "Use Context Engine");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            <span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(49, "<span>Use Context Engine for turns and <span class=\"sc-mono\">context.search</span></span>");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n        ");
        builder.AddMarkupContent(51, "<p class=\"sc-muted\">Takes effect on the next turn. CLI override: <span class=\"sc-mono\">--context-engine</span> / <span class=\"sc-mono\">--no-context-engine</span>.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n    ");

        // What is remembered.
        builder.OpenElement(53, "section");
        builder.AddAttribute(54, "class", "sc-card");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(57, "<h2 class=\"sc-card__title\">What Lanverel Code knows about you</h2>\n            ");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "sc-row");
        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "sc-toggle");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "checkbox");
        // CreateBinder with SetUpdatesAttributeName is the hand-written form of a two-way checkbox
        // bind. The change event writes _showHistory, and the next render reapplies the filter
        // without reading the store again.
        builder.AddAttribute(64, "checked", BindConverter.FormatValue(_showHistory));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, value => _showHistory = value, _showHistory));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(66, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(67, "<span>Show history</span>");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                ");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(72, "disabled", _busy);
        // Refresh reloads both the inventory and the proposals, unlike Changed signals, which
        // reload proposals only.
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(74, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Three cases: no inventory with an error shows the error; no inventory and no error shows
        // a spinner, as during the first load; otherwise the list is shown.
        if (_inventory is null)
        {
            if (_loadError is not null)
            {
                builder.OpenElement(75, "p");
                builder.AddAttribute(76, "class", "sc-notice sc-notice--error");
                builder.AddContent(77, _loadError);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<Spinner>(78);
                builder.CloseComponent();
            }
        }
        else
        {
            // Without history, only Active and Suppressed items pass the filter. With history on,
            // Superseded, Expired and any other states are listed as well.
            var visible = _inventory.Items
                .Where(i => _showHistory || i.State is MemoryItemState.Active or MemoryItemState.Suppressed)
                .ToList();

            // For an empty list the grouping below yields no sections, so only this hint appears
            // before the suggestions and the digest.
            if (visible.Count == 0)
            {
                builder.AddMarkupContent(79, "<p class=\"sc-muted\">Nothing remembered yet. Tell an agent \"remember that I ...\" or just mention how you like to work.</p>");
            }

            // Groups are sorted by the section key's default ordering, and the heading text comes
            // from the digest builder's title mapping for that key.
            foreach (var section in visible.GroupBy(i => i.Section).OrderBy(g => g.Key))
            {
                builder.OpenElement(80, "h3");
                builder.AddAttribute(81, "class", "sc-field__label");
                builder.AddContent(82, MemoryProfileDigestBuilder.UserFacingTitleFor(section.Key));
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n                ");
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "sc-list");

                foreach (var item in section)
                {
                    var fact = item.Fact;
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "sc-list__row sc-memory-row");

                    // The row being edited swaps its text, chips and buttons for a textarea with
                    // Save and Cancel. Cancel stays enabled even while _busy is set.
                    if (_editing == fact.Id)
                    {
                        builder.OpenElement(88, "textarea");
                        builder.AddAttribute(89, "class", "sc-input");
                        builder.AddAttribute(90, "aria-label", "Edit memory");
                        builder.AddAttribute(91, "rows", "2");
                        builder.AddAttribute(92, "value", BindConverter.FormatValue(_editText));
                        // onchange fires when the textarea loses focus, so _editText updates on
                        // blur rather than on each keystroke.
                        builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, value => _editText = value, _editText));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(94, "\n                                ");
                        builder.OpenElement(95, "button");
                        builder.AddAttribute(96, "type", "button");
                        builder.AddAttribute(97, "class", "sc-btn sc-btn--sm sc-btn--primary");
                        builder.AddAttribute(98, "disabled", _busy);
                        // fact is declared inside the loop body, so each row's lambda captures its
                        // own fact rather than the last one.
                        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveEditAsync(fact)));
                        builder.AddContent(100, "Save");
                        builder.CloseElement();
                        builder.AddMarkupContent(101, "\n                                ");
                        builder.OpenElement(102, "button");
                        builder.AddAttribute(103, "type", "button");
                        builder.AddAttribute(104, "class", "sc-btn sc-btn--sm");
                        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                        builder.AddContent(106, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(107, "span");
                        builder.AddAttribute(108, "class", "sc-list__label");
                        builder.AddContent(109, fact.Text);
                        builder.AddMarkupContent(110, "\n                                    ");
                        builder.OpenElement(111, "span");
                        builder.AddAttribute(112, "class", "sc-muted sc-memory-source");
                        builder.AddContent(113, SourceLabel(fact));
                        builder.AddMarkupContent(114, " · confidence ");
                        // Confidence is shown with two decimals; for example, 0.8 renders as
                        // "0.80".
                        builder.AddContent(115, fact.Confidence.ToString("0.00"));
                        builder.AddMarkupContent(116, " · ");
                        builder.OpenElement(117, "span");
                        builder.AddAttribute(118, "class", "sc-mono");
                        builder.AddContent(119, fact.Reference);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        // The state chip appears only for non-Active states: Suppressed gets the
                        // warning style, while Superseded and Expired get the muted one.
                        if (item.State != MemoryItemState.Active)
                        {
                            builder.OpenElement(120, "span");
                            builder.AddAttribute(121, "class", "sc-chip " + (item.State == MemoryItemState.Suppressed ? "sc-chip--warn" : "sc-chip--off"));
                            builder.AddContent(122, StateLabel(item.State));
                            builder.CloseElement();
                        }

                        if (item.InDigest)
                        {
                            builder.AddMarkupContent(123, "<span class=\"sc-chip sc-chip--accent\" title=\"Included in the profile agents see on every turn\">In profile</span>");
                        }

                        if (fact.Sensitive)
                        {
                            builder.AddMarkupContent(124, "<span class=\"sc-chip sc-chip--warn\" title=\"Sensitive: kept out of the always-on profile\">Sensitive</span>");
                        }

                        // Edit and suppress actions are offered only for Active or Suppressed
                        // items. Superseded and Expired rows, visible with history on, get
                        // neither.
                        if (item.State is MemoryItemState.Active or MemoryItemState.Suppressed)
                        {
                            builder.OpenElement(125, "button");
                            builder.AddAttribute(126, "type", "button");
                            builder.AddAttribute(127, "class", "sc-btn sc-btn--sm");
                            builder.AddAttribute(128, "disabled", _busy);
                            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(fact)));
                            builder.AddContent(130, "Edit");
                            builder.CloseElement();
                            builder.AddMarkupContent(131, "\n                                    ");
                            builder.OpenElement(132, "button");
                            builder.AddAttribute(133, "type", "button");
                            builder.AddAttribute(134, "class", "sc-btn sc-btn--sm");
                            builder.AddAttribute(135, "disabled", _busy);
                            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSuppressedAsync(fact)));
                            builder.AddContent(137, fact.Suppressed ? "Bring up again" : "Don't bring this up");
                            builder.CloseElement();
                        }

                        // The row whose Forget was pressed shows "Forget permanently" and "Keep".
                        // Other rows show Forget unless they are Superseded, so Expired items can
                        // still be deleted.
                        if (_confirmForget == fact.Id)
                        {
                            builder.OpenElement(138, "button");
                            builder.AddAttribute(139, "type", "button");
                            builder.AddAttribute(140, "class", "sc-btn sc-btn--sm sc-btn--danger");
                            builder.AddAttribute(141, "disabled", _busy);
                            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetAsync(fact)));
                            builder.AddContent(143, "Forget permanently");
                            builder.CloseElement();
                            builder.AddMarkupContent(144, "\n                                    ");
                            builder.OpenElement(145, "button");
                            builder.AddAttribute(146, "type", "button");
                            builder.AddAttribute(147, "class", "sc-btn sc-btn--sm");
                            // Keep only clears the confirmation and calls no store method. It is
                            // not disabled by _busy.
                            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmForget = null; }));
                            builder.AddContent(149, "Keep");
                            builder.CloseElement();
                        }
                        else if (item.State != MemoryItemState.Superseded)
                        {
                            builder.OpenElement(150, "button");
                            builder.AddAttribute(151, "type", "button");
                            builder.AddAttribute(152, "class", "sc-btn sc-btn--sm sc-btn--danger");
                            builder.AddAttribute(153, "title", "Delete this memory and its history, and don't learn it again");
                            builder.AddAttribute(154, "disabled", _busy);
                            // The first press only marks this fact; nothing is deleted until
                            // "Forget permanently" is pressed.
                            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmForget = fact.Id; }));
                            builder.AddContent(156, "Forget");
                            builder.CloseElement();
                        }
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // The suggestions block is drawn only when there are suggestions. Each row shows the
            // text, trust label, evidence source kind and observed date, followed by Confirm and
            // Dismiss.
            if (_inventory.Suggestions.Count > 0)
            {
                builder.AddMarkupContent(157, "<h3 class=\"sc-field__label\">Suggestions waiting for you</h3>\n                ");
                builder.AddMarkupContent(158, "<p class=\"sc-muted\">An agent inferred these, or they came from a single outside source. Nothing here is used until you confirm it.</p>\n                ");
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "sc-list");

                foreach (var suggestion in _inventory.Suggestions)
                {
                    builder.OpenElement(161, "div");
                    builder.AddAttribute(162, "class", "sc-list__row sc-memory-row");
                    builder.OpenElement(163, "span");
                    builder.AddAttribute(164, "class", "sc-list__label");
                    builder.AddContent(165, suggestion.Text);
                    builder.AddContent(166, " ");
                    builder.OpenElement(167, "span");
                    builder.AddAttribute(168, "class", "sc-muted sc-memory-source");
                    builder.AddContent(169, MemoryTrust.Label(suggestion.Authority));
                    builder.AddMarkupContent(170, " · ");
                    builder.AddContent(171, suggestion.Evidence.SourceKind);
                    builder.AddMarkupContent(172, " · ");
                    builder.AddContent(173, suggestion.ObservedAt.LocalDateTime.ToString("d"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(174, "\n                            ");
                    builder.OpenElement(175, "button");
                    builder.AddAttribute(176, "type", "button");
                    builder.AddAttribute(177, "class", "sc-btn sc-btn--sm sc-btn--primary");
                    builder.AddAttribute(178, "disabled", _busy);
                    builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmAsync(suggestion)));
                    builder.AddContent(180, "Confirm");
                    builder.CloseElement();
                    builder.AddMarkupContent(181, "\n                            ");
                    builder.OpenElement(182, "button");
                    builder.AddAttribute(183, "type", "button");
                    builder.AddAttribute(184, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(185, "disabled", _busy);
                    builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissAsync(suggestion)));
                    builder.AddContent(187, "Dismiss");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // The digest sits in a collapsed details element, and its summary count is the Length
            // of the Rendered string.
            if (!_inventory.Digest.IsEmpty)
            {
                builder.OpenElement(188, "details");
                builder.AddAttribute(189, "class", "sc-memory-digest");
                builder.OpenElement(190, "summary");
                builder.AddContent(191, "Profile agents see on each turn (");
                builder.AddContent(192, _inventory.Digest.Rendered.Length);
                builder.AddContent(193, " characters)");
                builder.CloseElement();
                builder.AddMarkupContent(194, "\n                    ");
                builder.OpenElement(195, "pre");
                builder.AddAttribute(196, "class", "sc-pre");
                builder.AddContent(197, _inventory.Digest.Rendered);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.AddMarkupContent(198, "\n\n    ");

        // Repository memory proposals.
        builder.OpenElement(199, "section");
        builder.AddAttribute(200, "class", "sc-card");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(203, "<h2 class=\"sc-card__title\">Repository memory proposals</h2>\n            ");
        builder.OpenElement(204, "label");
        builder.AddAttribute(205, "class", "sc-toggle");
        builder.OpenElement(206, "input");
        builder.AddAttribute(207, "type", "checkbox");
        builder.AddAttribute(208, "checked", BindConverter.FormatValue(_showClosedProposals));
        // Async binder: the flag is set first, then the list is reloaded with it, so the checkbox
        // and the list agree once the await completes.
        builder.AddAttribute(209, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            _showClosedProposals = value;
            await RefreshProposalsAsync();
        }, _showClosedProposals));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(210, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(211, "<span>Show applied and discarded</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n        ");
        builder.AddMarkupContent(213, "<p class=\"sc-card__copy\">\n            Agents read this repository's MEMORY.md index and memory/ topic files, and propose edits when a turn establishes a lasting convention.\n            Nothing is written until you apply it, and applying changes only the working tree: review and commit it yourself.\n        </p>");

        // Example for the empty case: with closed proposals hidden and a repository folder named
        // "app", the text is "No pending proposals for app."; with them shown it is "No proposals
        // for app."
        if (State.RepositoryRoot is null)
        {
            builder.AddMarkupContent(214, "<p class=\"sc-muted\">Open a repository to see its proposals.</p>");
        }
        else if (_proposals.Count == 0)
        {
            builder.OpenElement(215, "p");
            builder.AddAttribute(216, "class", "sc-muted");
            builder.AddContent(217, "No ");
            builder.AddContent(218, _showClosedProposals ? "" : "pending ");
            builder.AddContent(219, "proposals for ");
            builder.AddContent(220, AppNavigation.FolderName(State.RepositoryRoot));
            builder.AddContent(221, ".");
            builder.CloseElement();
        }
        else
        {
            foreach (var proposal in _proposals)
            {
                // pending decides the rest of the row: non-pending proposals get a status chip and
                // their StatusReason, while pending ones get the Apply and Discard buttons.
                var pending = proposal.Status == RepoMemoryProposalStatus.Pending;

                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "sc-memory-proposal");
                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "class", "sc-row sc-row--between");
                builder.OpenElement(226, "span");
                builder.OpenElement(227, "strong");
                builder.AddAttribute(228, "class", "sc-mono");
                builder.AddContent(229, proposal.RelativePath);
                builder.CloseElement();
                builder.AddContent(230, " ");
                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "sc-chip");
                builder.AddContent(233, proposal.Kind);
                builder.CloseElement();
                if (!pending)
                {
                    builder.OpenElement(234, "span");
                    builder.AddAttribute(235, "class", "sc-chip sc-chip--off");
                    builder.AddContent(236, proposal.Status);
                    builder.CloseElement();
                }
                builder.OpenElement(237, "span");
                builder.AddAttribute(238, "class", "sc-muted");
                // "g" is the current culture's short date with short time.
                builder.AddContent(239, proposal.CreatedAt.LocalDateTime.ToString("g"));
                builder.CloseElement();
                builder.CloseElement();

                if (pending)
                {
                    builder.OpenElement(240, "span");
                    builder.AddAttribute(241, "class", "sc-row");
                    builder.OpenElement(242, "button");
                    builder.AddAttribute(243, "type", "button");
                    builder.AddAttribute(244, "class", "sc-btn sc-btn--sm sc-btn--primary");
                    builder.AddAttribute(245, "disabled", _busy);
                    builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyProposalAsync(proposal)));
                    builder.AddContent(247, "Apply to working tree");
                    builder.CloseElement();
                    builder.AddMarkupContent(248, "\n                                ");
                    builder.OpenElement(249, "button");
                    builder.AddAttribute(250, "type", "button");
                    builder.AddAttribute(251, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(252, "disabled", _busy);
                    builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DiscardProposalAsync(proposal)));
                    builder.AddContent(254, "Discard");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(255, "\n                    ");
                builder.OpenElement(256, "p");
                builder.AddAttribute(257, "class", "sc-muted");
                builder.AddContent(258, proposal.Rationale);
                builder.CloseElement();

                // The reason is shown only for closed proposals, and only when it is non-blank.
                if (!string.IsNullOrWhiteSpace(proposal.StatusReason) && !pending)
                {
                    builder.OpenElement(259, "p");
                    builder.AddAttribute(260, "class", "sc-muted");
                    builder.AddContent(261, proposal.StatusReason);
                    builder.CloseElement();
                }

                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "sc-pre sc-diff");
                builder.AddAttribute(264, "role", "region");
                builder.AddAttribute(265, "aria-label", "Proposed change");
                // Trailing newlines are trimmed so no empty span follows the last line. Empty
                // lines inside the diff render as a single space so their span is not empty.
                // Example: "a\n\nb\n" gives "a", " ", "b".
                foreach (var line in proposal.Diff.TrimEnd('\n').Split('\n'))
                {
                    builder.OpenElement(266, "span");
                    builder.AddAttribute(267, "class", DiffClass(line));
                    builder.AddContent(268, line.Length == 0 ? " " : line);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
