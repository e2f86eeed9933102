/*
 * Renders the memory settings screen, either as a standalone page or as a panel embedded in
 * another page. On first render it subscribes to the shared application state's change event and
 * then loads the personal-memory inventory and the open repository's proposals. Every fact and
 * suggestion action runs through RunAsync, which calls the store off the render thread with the id
 * and version the user saw, reports the outcome in a single message banner and then reloads
 * everything. Proposal actions follow the same pattern but reload only the proposals. The markup
 * is built by hand with fixed sequence numbers, and the shared _busy flag disables most buttons
 * while an operation is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using SydeTor.Coding.Memory;
using SydeTor.PersonalMemory;

namespace MileVan.App.Components.Pages;

/// <summary>
/// User-facing memory control: every remembered fact with its provenance, a
/// version-checked edit/forget/suppress surface, the inferred suggestions
/// waiting for confirmation, the always-on profile agents see, and the global
/// enable switch. Repository proposals for the open repository stay here too,
/// as the repository-scoped tier of the same capability.
/// </summary>
[Route("/settings/memory")]
public class MemorySettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state that supplies the memory store and scope, the preferences, the repository root
    /// and the proposal store; its Changed event drives the proposal refresh.
    /// </summary>
    [Inject] private AppState State { get; set; } = default!;
    /// <summary>
    /// When true, the page title and top bar are left out and the outer div uses a panel class
    /// instead of the page class.
    /// </summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>
    /// Stays null until the first successful load; while it is null, _loadError decides whether the
    /// facts card shows an error or a spinner.
    /// </summary>
    private MemoryInventory? _inventory;
    /// <summary>
    /// Holds proposals for the current repository root only. It is emptied when no repository is
    /// open and is already filtered by _showClosedProposals when it is loaded.
    /// </summary>
    private List<RepoMemoryProposal> _proposals = new();
    /// <summary>
    /// Set only when the inventory read fails and cleared at the start of each refresh. The facts
    /// card shows it only while _inventory is null, so after an earlier successful load the
    /// previous list stays on screen instead.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// True while a store call runs; buttons read it at render time. The Cancel and Keep buttons do
    /// not check it.
    /// </summary>
    private bool _busy;
    private bool _showHistory;
    private bool _showClosedProposals;
    /// <summary>
    /// Id of the single fact whose row currently shows the edit textarea, or null when no row is
    /// being edited.
    /// </summary>
    private Guid? _editing;
    private string _editText = "";
    /// <summary>
    /// Id of the fact whose Forget button has been clicked once, so its row shows the second,
    /// permanent step.
    /// </summary>
    private Guid? _confirmForget;
    /// <summary>
    /// The one banner message; each Show call replaces the text and the error flag together.
    /// </summary>
    private string? _message;
    private bool _messageIsError;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first load means a change raised during that load still triggers
        // a proposal refresh; Dispose removes the handler.
        State.Changed += OnChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// Changed can be raised outside the renderer's context, so the work is marshalled through
    /// InvokeAsync. Only proposals are reloaded here, not the inventory, and the returned task is
    /// discarded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        await RefreshProposalsAsync(); // a proposal may have arrived mid-turn
        StateHasChanged();
    });

    private async Task RefreshAsync()
    {
        try
        {
            _loadError = null;
            // Task.Run keeps the store read off the render thread. The scope is read from State
            // each time, so a scope change takes effect on the next refresh.
            _inventory = await Task.Run(() => State.Memory.GetInventoryAsync(State.MemoryScope));
        }
        catch (Exception ex)
        {
            // The exception message is shown as the load error. A previously loaded _inventory is
            // left as it is.
            _loadError = $"Could not read memory: {ex.Message}";
        }
        // Proposals are reloaded even when the inventory read fails, because they come from a
        // separate store.
        await RefreshProposalsAsync();
    }

    private async Task RefreshProposalsAsync()
    {
        var root = State.RepositoryRoot;
        // With no repository open, the list is emptied so proposals from a previously opened
        // repository are not shown.
        if (root is null)
        {
            _proposals = new();
            return;
        }
        try
        {
            var list = await Task.Run(() =>
                State.RepoMemoryProposals.ListAsync(root, _showClosedProposals));
            // Copies the result into a List so rendering can read Count and iterate it more than
            // once.
            _proposals = list.ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous list is kept, and the error goes to the banner rather than
            // to _loadError.
            Show($"Could not read proposals: {ex.Message}", error: true);
        }
    }

    private async Task ToggleEnabledAsync(ChangeEventArgs e)
    {
        // For a checkbox, Value is a bool; any other value, including null, is treated as off.
        var enabled = e.Value is bool b && b;
        // Persists the per-user preference. The installation-wide switch checked in
        // RenderSwitchCard is a separate setting that this call does not touch.
        await Task.Run(() => State.Preferences.Update(p => p.PersonalMemoryEnabled = enabled));
        Show(enabled
            ? "Memory is on."
            : "Memory is off: nothing new is learned or recalled. Stored memories remain until you forget them.");
        // Reloads the whole inventory because switching memory on or off can change what the store
        // reports.
        await RefreshAsync();
    }

    // -- Facts ---------------------------------------------------------------

    private void StartEdit(MemoryFact fact)
    {
        // Opening the editor clears any pending forget confirmation, so one row never shows both
        // the editor and the Forget permanently step.
        _editing = fact.Id;
        // The textarea starts from the current wording, so an unchanged Save submits the same
        // text.
        _editText = fact.Text;
        _confirmForget = null;
    }

    private void CancelEdit()
    {
        _editing = null;
        _editText = "";
    }

    /// <summary>
    /// Sends the Version captured when the row was rendered; if the store reports Conflict,
    /// RunAsync says so and reloads. CancelEdit runs only on success, so after a failure the typed
    /// text stays in the textarea.
    /// </summary>
    private Task SaveEditAsync(MemoryFact fact) => RunAsync(
        () => State.Memory.EditAsync(
            State.MemoryScope, fact.Id, fact.Version, _editText),
        "Saved. The previous wording is kept in history.",
        after: CancelEdit);

    /// <summary>
    /// Requests the opposite of the flag shown on screen. The message is chosen from the old value:
    /// a fact that was suppressed gets the "may bring this up again" text.
    /// </summary>
    private Task ToggleSuppressedAsync(MemoryFact fact) => RunAsync(
        () => State.Memory.SetSuppressedAsync(
            State.MemoryScope, fact.Id, fact.Version, suppressed: !fact.Suppressed),
        fact.Suppressed
            ? "Agents may bring this up again."
            : "Agents won't bring this up. It stays listed here.");

    /// <summary>
    /// The confirmation state is cleared only on success; after a failure the row still shows the
    /// Forget permanently step when the reload finishes.
    /// </summary>
    private Task ForgetAsync(MemoryFact fact) => RunAsync(
        () => State.Memory.ForgetAsync(State.MemoryScope, fact.Id, fact.Version),
        "Forgotten, with its history. It won't be learned again unless you ask.",
        after: () => _confirmForget = null);

    /// <summary>
    /// Suggestions are addressed by the claim's own id and version, not by a fact id.
    /// </summary>
    private Task ConfirmAsync(MemoryClaim claim) => RunAsync(
        () => State.Memory.ConfirmSuggestionAsync(
            State.MemoryScope, claim.Id, claim.Version),
        "Confirmed.");

    private Task DismissAsync(MemoryClaim claim) => RunAsync(
        () => State.Memory.DismissSuggestionAsync(
            State.MemoryScope, claim.Id, claim.Version),
        "Dismissed. It won't be suggested again.");

    /// <summary>
    /// The shared path for every fact and suggestion change. It sets _busy, runs the call, shows a
    /// success or failure message, runs the optional follow-up only on success, and always ends
    /// with a full reload.
    /// </summary>
    private async Task RunAsync(
        Func<Task<MemoryEditResult>> action, string success, Action? after = null)
    {
        _busy = true;
        try
        {
            // Task.Run with a Task-returning delegate runs it on the thread pool and unwraps the
            // inner task, so result is the MemoryEditResult itself.
            var result = await Task.Run(action);
            if (result.Succeeded)
            {
                Show(success);
                after?.Invoke();
            }
            else
            {
                // NotFound and Conflict get fixed texts that say "refreshed" because the reload at
                // the end of this method runs regardless of outcome. Any other failure shows the
                // store's Detail, or "Not changed." when Detail is null.
                var text = result.Outcome switch
                {
                    MemoryEditOutcome.NotFound => "This memory no longer exists; refreshed.",
                    MemoryEditOutcome.Conflict => $"This memory changed since it was shown; refreshed. {result.Detail}",
                    _ => result.Detail ?? "Not changed.",
                };
                Show(text, error: true);
            }
        }
        catch (Exception ex)
        {
            Show($"Could not update memory: {ex.Message}", error: true);
        }
        finally
        {
            // Cleared in finally, so an exception does not leave the buttons disabled.
            _busy = false;
        }
        // Reloads after success, failure or exception alike, so the next action uses the ids and
        // versions the store now holds.
        await RefreshAsync();
    }

    // -- Repository proposals ------------------------------------------------

    private async Task ApplyProposalAsync(RepoMemoryProposal proposal)
    {
        _busy = true;
        try
        {
            // Options exactly as the running agent uses them, or "can never
            // apply" and "applies here" become divergent code paths.
            var options = State.Workspace?.CodingOptions.RepoMemory ?? new RepoMemoryOptions();
            // Falls back to a default RepoMemoryOptions when no workspace is loaded. The
            // proposal's Version is passed so the proposal store can compare it with its own copy.
            var result = await Task.Run(() =>
                RepoMemoryProposals.ApplyAsync(
                    State.RepoMemoryProposals, proposal.Id, proposal.Version, options));
            // The result supplies both the banner text and, through Ok, whether the banner is
            // styled as an error.
            Show(result.Message, error: !result.Ok);
        }
        catch (Exception ex)
        {
            Show($"Could not apply: {ex.Message}", error: true);
        }
        finally
        {
            _busy = false;
        }
        // Only the proposal list is reloaded; the personal-memory inventory is unaffected by
        // applying a repository proposal.
        await RefreshProposalsAsync();
    }

    /// <summary>
    /// Same shape as ApplyProposalAsync, but without options, because discarding writes nothing to
    /// the working tree.
    /// </summary>
    private async Task DiscardProposalAsync(RepoMemoryProposal proposal)
    {
        _busy = true;
        try
        {
            var result = await Task.Run(() =>
                RepoMemoryProposals.DiscardAsync(
                    State.RepoMemoryProposals, proposal.Id, proposal.Version));
            Show(result.Message, error: !result.Ok);
        }
        catch (Exception ex)
        {
            Show($"Could not discard: {ex.Message}", error: true);
        }
        finally
        {
            _busy = false;
        }
        await RefreshProposalsAsync();
    }

    // -- Rendering helpers ---------------------------------------------------

    private static string SourceLabel(MemoryFact fact)
    {
        // Picks the most recent evidence by ObservedAt; it is null when the fact has no evidence.
        var newest = fact.Evidence.OrderByDescending(e => e.ObservedAt).FirstOrDefault();
        var trust = MemoryTrust.Label(fact.Authority);
        // Known source kinds get a friendly phrase, a missing source gives null so the part is
        // dropped, and any other kind is shown as "from" followed by the raw kind.
        var where = newest?.SourceKind switch
        {
            "chat-turn" => "from a Lanverel Code chat",
            "memory-control" => "edited here",
            null => null,
            var other => $"from {other}",
        };
        // Uses the fact's UpdatedAt when there is no evidence. The "d" format gives the short date
        // of the current culture, in local time.
        var when = (newest?.ObservedAt ?? fact.UpdatedAt).LocalDateTime.ToString("d");
        // Joins only the non-blank parts with " · ". For a fact with no evidence, where is null
        // and is dropped, leaving the trust label followed by the UpdatedAt date.
        return string.Join(" · ", new[] { trust, where, when }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Active, and any state not listed here, is shown as "Current".
    /// </summary>
    private static string StateLabel(MemoryItemState state) => state switch
    {
        MemoryItemState.Suppressed => "Not brought up",
        MemoryItemState.Contradicted => "Replaced",
        MemoryItemState.Expired => "Expired",
        _ => "Current",
    };

    private static string DiffClass(string line)
    {
        // The file-header test has to come before the single-character tests, because "+++" and
        // "---" also start with '+' or '-'; "--- a/x" would otherwise be styled as a deletion.
        if (line.StartsWith("+++") || line.StartsWith("---")) return "sc-diff__file";
        if (line.StartsWith('+')) return "sc-diff__add";
        if (line.StartsWith('-')) return "sc-diff__del";
        if (line.StartsWith("@@")) return "sc-diff__hunk";
        // Context lines get an empty class and take the container's default style.
        return "";
    }

    private void Show(string message, bool error = false)
    {
        _message = message;
        _messageIsError = error;
    }

    /// <summary>
    /// Removes the handler so the shared state stops calling into this component after it is
    /// disposed.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;

    // -- Layout --------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only the standalone page sets the document title; an embedded panel leaves the host's
        // title alone.
        if (!Embedded)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent",
                (RenderFragment)(title => title.AddContent(2, "Memory - Lanverel Code")));
            builder.CloseComponent();
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", Embedded ? "sc-settings-memory" : "sc-page");
        if (!Embedded)
        {
            builder.AddMarkupContent(5,
                "<header class=\"sc-topbar\"><div><h1 class=\"sc-topbar__title\">Memory</h1> "
                + "<p class=\"sc-topbar__copy\">What Lanverel Code remembers about you across sessions, and changes agents proposed to this repository's own memory.</p></div> "
                + "<div class=\"sc-topbar__actions\"><a class=\"sc-btn\" href=\"/settings\">Back to settings</a></div></header>");
        }
        // The banner persists across renders until the next Show call replaces it; nothing clears
        // it.
        if (_message is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sc-notice " + (_messageIsError ? "sc-notice--error" : "sc-notice--info"));
            builder.AddAttribute(8, "role", "status");
            builder.AddContent(9, _message);
            builder.CloseElement();
        }

        // Each helper uses its own fixed range of sequence numbers (10–32, 34–178 and 180–249),
        // with 33 and 179 for the separators between them. The renderer diffs by these numbers, so
        // any new element needs a number unused elsewhere in the file.
        RenderSwitchCard(builder);
        builder.AddMarkupContent(33, " ");
        RenderFactsCard(builder);
        builder.AddMarkupContent(179, " ");
        RenderProposalsCard(builder);

        builder.CloseElement();
    }

    private void RenderSwitchCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "sc-card");
        builder.AddMarkupContent(12, "<h2 class=\"sc-card__title\">Remember things about me</h2> ");
        builder.AddMarkupContent(13,
            "<p class=\"sc-card__copy\"> When this is on, Lanverel Code learns lasting facts from what you type (how you like to work, your preferences, recurring projects)"
            + " and gives agents a short profile at the start of each turn. It never learns from repository files, tool output or web pages,"
            + " never stores passwords or keys, and anything an agent only inferred waits for your confirmation below."
            + " Turn a session into a temporary one from its header to keep that session out of memory. </p>");
        // This checks the installation-wide option, which is separate from the per-user preference
        // bound to the toggle below.
        if (!State.MemoryOptions.Enabled)
        {
            builder.AddMarkupContent(14,
                "<div class=\"sc-notice sc-notice--error\" role=\"alert\">Memory is turned off for this installation (<span class=\"sc-mono\">PersonalMemory:Enabled</span> in settings.json). What was stored is still listed below and can be deleted.</div>");
        }

        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "sc-toggle");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "checkbox");
        // The checked state comes straight from the saved preference rather than from a bound
        // field; ToggleEnabledAsync saves the new value and the next render reads it back.
        builder.AddAttribute(19, "checked", State.Preferences.Current.PersonalMemoryEnabled);
        builder.AddAttribute(20, "disabled", _busy);
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleEnabledAsync));
        builder.AddAttribute(22, "aria-label", "Remember things about me");
        builder.CloseElement();
        builder.AddMarkupContent(23, " <span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(24, "<span>Remember things about me</span>");
        builder.CloseElement();

        builder.AddMarkupContent(25, " ");
        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "sc-muted");
        builder.AddContent(28, "Stored only on this computer in ");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "sc-mono");
        // Shows the storage path from the application's path settings as plain text.
        builder.AddContent(31, State.Paths.PersonalMemoryPath);
        builder.CloseElement();
        builder.AddContent(32, ".");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFactsCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(34, "section");
        builder.AddAttribute(35, "class", "sc-card");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(38, "<h2 class=\"sc-card__title\">What Lanverel Code knows about you</h2> ");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "sc-row");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "class", "sc-toggle");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "type", "checkbox");
        // The standard two-way bind trio: FormatValue for the initial value, CreateBinder to write
        // the field back, and SetUpdatesAttributeName so the renderer treats browser-side changes
        // to checked as already applied.
        builder.AddAttribute(45, "checked", BindConverter.FormatValue(_showHistory));
        builder.AddAttribute(46, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _showHistory = value, _showHistory));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(47, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(48, "<span>Show history</span>");
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "sc-btn sc-btn--sm");
        builder.AddAttribute(53, "disabled", _busy);
        // Reloads both the inventory and the proposals.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(55, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Three display states: an error when the load failed before anything was shown, a spinner
        // while nothing has loaded, and the list otherwise.
        if (_inventory is null)
        {
            if (_loadError is not null)
            {
                builder.OpenElement(56, "p");
                builder.AddAttribute(57, "class", "sc-notice sc-notice--error");
                builder.AddContent(58, _loadError);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<Spinner>(59);
                builder.CloseComponent();
            }
        }
        else
        {
            // With history off, only Active and Suppressed items are listed. With it on, every
            // item in the inventory is listed, including Contradicted and Expired ones.
            var visible = _inventory.Items
                .Where(i => _showHistory || i.State is MemoryItemState.Active or MemoryItemState.Suppressed)
                .ToList();
            // When nothing is visible, the grouping loop below renders nothing, but suggestions
            // and the digest are still rendered after this message.
            if (visible.Count == 0)
            {
                builder.AddMarkupContent(60,
                    "<p class=\"sc-muted\">Nothing remembered yet. Tell an agent \"remember that I ...\" or just mention how you like to work.</p>");
            }

            // Sections are ordered by their key; items inside a section keep the order the
            // inventory returned.
            foreach (var section in visible.GroupBy(i => i.Section).OrderBy(g => g.Key))
            {
                builder.OpenElement(61, "h3");
                builder.AddAttribute(62, "class", "sc-field__label");
                builder.AddContent(63, MemoryProfileDigestBuilder.UserFacingTitleFor(section.Key));
                builder.CloseElement();
                builder.AddMarkupContent(64, " ");
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "sc-list");
                foreach (var item in section)
                {
                    RenderFactRow(builder, item);
                }
                builder.CloseElement();
            }

            // Suggestions appear independently of the history filter, so they show even when no
            // facts are visible.
            if (_inventory.Suggestions.Count > 0)
            {
                RenderSuggestions(builder, _inventory.Suggestions);
            }

            // The digest is shown collapsed, with the length of its rendered text; for example, a
            // 240-character profile reads "(240 characters)".
            if (!_inventory.Digest.IsEmpty)
            {
                builder.OpenElement(169, "details");
                builder.AddAttribute(170, "class", "sc-memory-digest");
                builder.OpenElement(171, "summary");
                builder.AddContent(172, "Profile agents see on each turn (");
                builder.AddContent(173, _inventory.Digest.Rendered.Length);
                builder.AddContent(174, " characters)");
                builder.CloseElement();
                builder.AddMarkupContent(175, " ");
                builder.OpenElement(176, "pre");
                builder.AddAttribute(177, "class", "sc-pre");
                builder.AddContent(178, _inventory.Digest.Rendered);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderFactRow(RenderTreeBuilder builder, MemoryInventoryItem item)
    {
        var fact = item.Fact;
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "sc-list__row sc-memory-row");
        // The row being edited replaces its text, chips and buttons with the textarea and the Save
        // and Cancel buttons.
        if (_editing == fact.Id)
        {
            builder.OpenElement(69, "textarea");
            builder.AddAttribute(70, "class", "sc-input");
            builder.AddAttribute(71, "aria-label", "Edit memory");
            builder.AddAttribute(72, "rows", "2");
            builder.AddAttribute(73, "value", BindConverter.FormatValue(_editText));
            builder.AddAttribute(74, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _editText = value, _editText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(75, " ");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "type", "button");
            builder.AddAttribute(78, "class", "sc-btn sc-btn--sm sc-btn--primary");
            builder.AddAttribute(79, "disabled", _busy);
            // The lambda captures the fact from this render, so Save sends the version the user
            // was looking at.
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveEditAsync(fact)));
            builder.AddContent(81, "Save");
            builder.CloseElement();
            builder.AddMarkupContent(82, " ");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(87, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "sc-list__label");
            builder.AddContent(90, fact.Text);
            builder.AddMarkupContent(91, " ");
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "sc-muted sc-memory-source");
            builder.AddContent(94, SourceLabel(fact));
            builder.AddMarkupContent(95, " · confidence ");
            // Confidence is shown with two decimals; 0.8 renders as "0.80".
            builder.AddContent(96, fact.Confidence.ToString("0.00"));
            builder.AddMarkupContent(97, " · ");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "sc-mono");
            builder.AddContent(100, fact.Reference);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Active rows get no state chip. Suppressed rows get a warning chip, and every other
            // state gets a muted one.
            if (item.State != MemoryItemState.Active)
            {
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class",
                    "sc-chip " + (item.State == MemoryItemState.Suppressed ? "sc-chip--warn" : "sc-chip--off"));
                builder.AddContent(103, StateLabel(item.State));
                builder.CloseElement();
            }
            if (item.InDigest)
            {
                builder.AddMarkupContent(104,
                    "<span class=\"sc-chip sc-chip--accent\" title=\"Included in the profile agents see on every turn\">In profile</span>");
            }
            if (fact.Sensitive)
            {
                builder.AddMarkupContent(105,
                    "<span class=\"sc-chip sc-chip--warn\" title=\"Sensitive: kept out of the always-on profile\">Sensitive</span>");
            }

            // Edit and suppress controls appear only for Active and Suppressed rows, so history
            // rows cannot be edited.
            if (item.State is MemoryItemState.Active or MemoryItemState.Suppressed)
            {
                builder.OpenElement(106, "button");
                builder.AddAttribute(107, "type", "button");
                builder.AddAttribute(108, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(109, "disabled", _busy);
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(fact)));
                builder.AddContent(111, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(112, " ");
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "type", "button");
                builder.AddAttribute(115, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(116, "disabled", _busy);
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSuppressedAsync(fact)));
                // The button label follows the fact's Suppressed flag, the same flag
                // ToggleSuppressedAsync inverts.
                builder.AddContent(118, fact.Suppressed ? "Bring up again" : "Don't bring this up");
                builder.CloseElement();
            }

            // The confirmation check comes before the state check, so a row in confirm mode shows
            // the permanent step whatever its state.
            if (_confirmForget == fact.Id)
            {
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "type", "button");
                builder.AddAttribute(121, "class", "sc-btn sc-btn--sm sc-btn--danger");
                builder.AddAttribute(122, "disabled", _busy);
                builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetAsync(fact)));
                builder.AddContent(124, "Forget permanently");
                builder.CloseElement();
                builder.AddMarkupContent(125, " ");
                builder.OpenElement(126, "button");
                builder.AddAttribute(127, "type", "button");
                builder.AddAttribute(128, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmForget = null));
                builder.AddContent(130, "Keep");
                builder.CloseElement();
            }
            else if (item.State != MemoryItemState.Contradicted)
            {
                // Forget is offered for every state except Contradicted, including Expired rows
                // shown in history.
                builder.OpenElement(131, "button");
                builder.AddAttribute(132, "type", "button");
                builder.AddAttribute(133, "class", "sc-btn sc-btn--sm sc-btn--danger");
                builder.AddAttribute(134, "title", "Delete this memory and its history, and don't learn it again");
                builder.AddAttribute(135, "disabled", _busy);
                // The first click only records the id; nothing is deleted until Forget permanently
                // is clicked.
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmForget = fact.Id));
                builder.AddContent(137, "Forget");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderSuggestions(RenderTreeBuilder builder, IEnumerable<MemoryClaim> suggestions)
    {
        builder.AddMarkupContent(138, "<h3 class=\"sc-field__label\">Suggestions waiting for you</h3> ");
        builder.AddMarkupContent(139,
            "<p class=\"sc-muted\">An agent inferred these, or they came from a single outside source. Nothing here is used until you confirm it.</p> ");
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "sc-list");
        foreach (var suggestion in suggestions)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "sc-list__row sc-memory-row");
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "sc-list__label");
            builder.AddContent(146, suggestion.Text);
            builder.AddContent(147, " ");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "sc-muted sc-memory-source");
            builder.AddContent(150, MemoryTrust.Label(suggestion.Authority));
            builder.AddMarkupContent(151, " · ");
            // The raw source kind is shown here, unlike SourceLabel, which maps known kinds to
            // phrases.
            builder.AddContent(152, suggestion.Evidence.SourceKind);
            builder.AddMarkupContent(153, " · ");
            builder.AddContent(154, suggestion.ObservedAt.LocalDateTime.ToString("d"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(155, " ");
            builder.OpenElement(156, "button");
            builder.AddAttribute(157, "type", "button");
            builder.AddAttribute(158, "class", "sc-btn sc-btn--sm sc-btn--primary");
            builder.AddAttribute(159, "disabled", _busy);
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmAsync(suggestion)));
            builder.AddContent(161, "Confirm");
            builder.CloseElement();
            builder.AddMarkupContent(162, " ");
            builder.OpenElement(163, "button");
            builder.AddAttribute(164, "type", "button");
            builder.AddAttribute(165, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(166, "disabled", _busy);
            builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissAsync(suggestion)));
            builder.AddContent(168, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderProposalsCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(180, "section");
        builder.AddAttribute(181, "class", "sc-card");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(184, "<h2 class=\"sc-card__title\">Repository memory proposals</h2> ");
        builder.OpenElement(185, "label");
        builder.AddAttribute(186, "class", "sc-toggle");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "type", "checkbox");
        builder.AddAttribute(189, "checked", BindConverter.FormatValue(_showClosedProposals));
        // Because the closed filter is applied when the list is loaded, changing the checkbox must
        // reload the proposals rather than just re-render.
        builder.AddAttribute(190, "onchange",
            EventCallback.Factory.CreateBinder(this, async (bool value) =>
            {
                _showClosedProposals = value;
                await RefreshProposalsAsync();
            }, _showClosedProposals));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(191, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(192, "<span>Show applied and discarded</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, " ");
        builder.AddMarkupContent(194,
            "<p class=\"sc-card__copy\"> Agents read this repository's MEMORY.md index and memory/ topic files, and propose edits when a turn establishes a lasting convention."
            + " Nothing is written until you apply it, and applying changes only the working tree: review and commit it yourself. </p>");

        // Three cases: no repository open, a repository with nothing to list, or the proposal
        // list.
        if (State.RepositoryRoot is null)
        {
            builder.AddMarkupContent(195, "<p class=\"sc-muted\">Open a repository to see its proposals.</p>");
        }
        else if (_proposals.Count == 0)
        {
            builder.OpenElement(196, "p");
            builder.AddAttribute(197, "class", "sc-muted");
            builder.AddContent(198, "No ");
            // The wording follows the filter: "No pending proposals for X." when closed ones are
            // hidden, and "No proposals for X." when they are shown.
            builder.AddContent(199, _showClosedProposals ? "" : "pending ");
            builder.AddContent(200, "proposals for ");
            builder.AddContent(201, AppNavigation.FolderName(State.RepositoryRoot));
            builder.AddContent(202, ".");
            builder.CloseElement();
        }
        else
        {
            foreach (var proposal in _proposals)
            {
                // Pending proposals get the Apply and Discard buttons; closed ones get a status
                // chip and, if present, their status reason.
                var pending = proposal.Status == RepoMemoryProposalStatus.Pending;
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "sc-memory-proposal");
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "sc-row sc-row--between");
                builder.OpenElement(207, "span");
                builder.OpenElement(208, "strong");
                builder.AddAttribute(209, "class", "sc-mono");
                builder.AddContent(210, proposal.RelativePath);
                builder.CloseElement();
                builder.AddContent(211, " ");
                builder.OpenElement(212, "span");
                builder.AddAttribute(213, "class", "sc-chip");
                builder.AddContent(214, proposal.Kind);
                builder.CloseElement();
                if (!pending)
                {
                    builder.OpenElement(215, "span");
                    builder.AddAttribute(216, "class", "sc-chip sc-chip--off");
                    builder.AddContent(217, proposal.Status);
                    builder.CloseElement();
                }
                builder.OpenElement(218, "span");
                builder.AddAttribute(219, "class", "sc-muted");
                // The "g" format gives the short date and short time of the current culture, in
                // local time.
                builder.AddContent(220, proposal.CreatedAt.LocalDateTime.ToString("g"));
                builder.CloseElement();
                builder.CloseElement();

                if (pending)
                {
                    builder.OpenElement(221, "span");
                    builder.AddAttribute(222, "class", "sc-row");
                    builder.OpenElement(223, "button");
                    builder.AddAttribute(224, "type", "button");
                    builder.AddAttribute(225, "class", "sc-btn sc-btn--sm sc-btn--primary");
                    builder.AddAttribute(226, "disabled", _busy);
                    builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyProposalAsync(proposal)));
                    builder.AddContent(228, "Apply to working tree");
                    builder.CloseElement();
                    builder.AddMarkupContent(229, " ");
                    builder.OpenElement(230, "button");
                    builder.AddAttribute(231, "type", "button");
                    builder.AddAttribute(232, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(233, "disabled", _busy);
                    builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DiscardProposalAsync(proposal)));
                    builder.AddContent(235, "Discard");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(236, " ");
                builder.OpenElement(237, "p");
                builder.AddAttribute(238, "class", "sc-muted");
                builder.AddContent(239, proposal.Rationale);
                builder.CloseElement();
                // The status reason is shown only for closed proposals with non-blank text.
                if (!string.IsNullOrWhiteSpace(proposal.StatusReason) && !pending)
                {
                    builder.OpenElement(240, "p");
                    builder.AddAttribute(241, "class", "sc-muted");
                    builder.AddContent(242, proposal.StatusReason);
                    builder.CloseElement();
                }

                builder.OpenElement(243, "div");
                builder.AddAttribute(244, "class", "sc-pre sc-diff");
                builder.AddAttribute(245, "role", "region");
                builder.AddAttribute(246, "aria-label", "Proposed change");
                // Trimming the trailing newline avoids an empty last line. Lines that are empty
                // inside the diff become a single space so their span still takes a line of
                // height; for example, "a\n\nb\n" renders as "a", " " and "b".
                foreach (var line in proposal.Diff.TrimEnd('\n').Split('\n'))
                {
                    builder.OpenElement(247, "span");
                    // Each line is styled independently by its prefix, so the diff needs no
                    // parsing beyond splitting it into lines.
                    builder.AddAttribute(248, "class", DiffClass(line));
                    builder.AddContent(249, line.Length == 0 ? " " : line);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
