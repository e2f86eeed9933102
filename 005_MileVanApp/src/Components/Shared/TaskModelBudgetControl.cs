/*
 * Shows and edits the provider USD budget of one task by loading a TaskModelBudgetView from an
 * optional ITaskModelBudgetStore. It renders the cap, committed, held and remaining amounts and
 * every uncertain charge. OnParametersSetAsync reloads the budget when the task id or store
 * instance changes, when Running falls from true to false, or when RefreshToken changes.
 * ReadAsync, AccountAsync and SaveAsync each run their store call through Task.Run and then write
 * the result into _view, _amount and _error. Each of them drops that result if _generation moved
 * on while the call ran. The input and save buttons appear only when the view's task is its own
 * root; other tasks get a link to the root session instead.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.Budgets;

namespace MileVan.App.Components.Shared;

/// <summary>Provider USD budget for one owning task.</summary>
public class TaskModelBudgetControl : ComponentBase
{
    /// <summary>
    /// Text of the cap input, kept exactly as typed until a save parses it; reads overwrite it only
    /// on reset or when the stored revision differs.
    /// </summary>
    private string _amount = "";
    /// <summary>
    /// _loaded holds the TaskId the current state belongs to and starts null, so the first
    /// parameter set always counts as a switch; _error is the text of the alert paragraph.
    /// </summary>
    private string? _loaded, _error;
    /// <summary>
    /// Store the current state was read from, compared by reference, so passing a different store
    /// object for the same task still causes a full reset.
    /// </summary>
    private ITaskModelBudgetStore? _boundStore;
    /// <summary>
    /// Bumped on every task or store switch; each async operation captures it and discards its
    /// result if it differs on completion, so a late result for the previous task never lands on
    /// the current one.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Bumped by every ReadAsync call so only the latest read applies: if read 3 completes after
    /// read 4 started, read 3 sees 4 here and returns.
    /// </summary>
    private long _readSequence;
    /// <summary>
    /// Null until the first successful read, after a failed read and right after a switch, which
    /// hides every budget detail and leaves only the refresh button.
    /// </summary>
    private TaskModelBudgetView? _view;
    /// <summary>
    /// RefreshToken value already acted on; it starts at 0, so an initial token of 0 causes no
    /// extra read.
    /// </summary>
    private int _loadedToken;
    /// <summary>
    /// _saving disables the input and every button while an account or save call runs; _wasRunning
    /// keeps the previous Running value to detect the running-to-stopped edge.
    /// </summary>
    private bool _saving, _wasRunning;

    [Parameter, EditorRequired] public string TaskId { get; set; } = "";
    [Parameter] public ITaskModelBudgetStore? Store { get; set; }
    /// <summary>
    /// Only the change from true to false between two parameter sets matters here, and it triggers
    /// a reread.
    /// </summary>
    [Parameter] public bool Running { get; set; }
    /// <summary>
    /// Any change of value, up or down, triggers a reread; that read keeps the typed amount unless
    /// the revision changed.
    /// </summary>
    [Parameter] public int RefreshToken { get; set; }

    /// <summary>
    /// Up to eight decimals, trailing zeros dropped, invariant culture: 12.50m gives "12.5 USD" and
    /// 3m gives "3 USD"; a null amount gives " USD" because a null string concatenates as empty.
    /// </summary>
    private static string Money(decimal? amount) =>
        amount?.ToString("0.########", CultureInfo.InvariantCulture) + " USD";

    protected override async Task OnParametersSetAsync()
    {
        // All three triggers compare against the previous parameter set, so they must be computed
        // before _loadedToken and _wasRunning are overwritten below.
        bool storeChanged = _loaded != TaskId || !ReferenceEquals(_boundStore, Store);
        bool refresh = _wasRunning && !Running;
        bool token = _loadedToken != RefreshToken;
        _loadedToken = RefreshToken;
        _wasRunning = Running;
        // A switch clears the view, error and saving flag and bumps the generation, so any pending
        // read, account or save for the old task discards its result.
        if (storeChanged)
        {
            _loaded = TaskId;
            _boundStore = Store;
            _generation++;
            _view = null;
            _error = null;
            _saving = false;
        }
        // Only a switch reads with reset; refresh and token reads keep the user's text as long as
        // the revision is unchanged.
        if (storeChanged || refresh || token)
            await ReadAsync(storeChanged);
    }

    /// <summary>
    /// Reads the current task's budget and applies it only if neither a switch nor a newer read
    /// happened meanwhile; reset forces the input text back to the stored limit.
    /// </summary>
    private async Task ReadAsync(bool reset)
    {
        // Id, generation, sequence and store are captured before the await so the checks
        // afterwards compare against what this call started with.
        string id = TaskId;
        long generation = _generation;
        long read = ++_readSequence;
        ITaskModelBudgetStore? store = Store;
        // A missing store returns without touching state, but the sequence bump above already
        // invalidates any older pending read.
        if (store is null) return;
        try
        {
            TaskModelBudgetView next = await Task.Run(() =>
                store.ReadBudgetAsync(id));
            if (generation != _generation || read != _readSequence) return;
            // A null _view makes sameRevision false, so the first successful read always fills the
            // input; later reads with the same revision keep the typed text.
            bool sameRevision = _view?.Revision == next.Revision;
            _view = next;
            if (reset || !sameRevision)
                _amount = next.LimitUsd?.ToString(CultureInfo.InvariantCulture) ?? "";
            _error = null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or TimeoutException
            or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            if (generation != _generation || read != _readSequence) return;
            // A failed read clears the view and the input, leaving the error and the refresh
            // button to recover.
            _view = null; _amount = ""; _error = "Budget unavailable. Refresh the budget to see saved amounts and make changes.";
        }
    }

    /// <summary>
    /// Asks the store to account the full ceiling of one uncertain request. It passes the task,
    /// root task and revision of the view the button was rendered from, plus that request's attempt
    /// id.
    /// </summary>
    private async Task AccountAsync(TaskModelBudgetView shown, Guid attempt)
    {
        ITaskModelBudgetStore? store = Store;
        if (store is null) return;
        long generation = _generation;
        _saving = true;
        try
        {
            TaskModelBudgetView next = await Task.Run(() =>
                store.AccountUncertainAsync(
                    shown.TaskId, shown.RootTaskId, shown.Revision, attempt));
            // Unlike ReadAsync this checks only the generation; _readSequence is neither bumped
            // nor compared here.
            if (generation != _generation) return;
            _view = next;
            // The input is always replaced by the returned limit, discarding any typed text.
            _amount = next.LimitUsd?.ToString(CultureInfo.InvariantCulture) ?? "";
            _error = null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or TimeoutException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            if (generation != _generation) return;
            _error = "Could not save the accounted amount. Refresh the budget and review this interrupted request.";
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Validates the typed amount unless clear is true, then sends either that positive limit or
    /// null, meaning no cap, with the revision of the shown view.
    /// </summary>
    private async Task SaveAsync(TaskModelBudgetView shown, bool clear)
    {
        ITaskModelBudgetStore? store = Store;
        if (store is null) return;
        decimal? limit = null;
        decimal parsed = 0;
        // NumberStyles.Number with invariant culture accepts "1,250.5" as 1250.5 and parses "-5",
        // which the second test then rejects along with zero. An invalid entry returns with the
        // error before _saving is set or the store is called.
        if (!clear && (!decimal.TryParse(_amount.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) || parsed <= 0))
        { _error = "Enter a positive USD amount."; return; }
        if (!clear) limit = parsed;
        long generation = _generation;
        _saving = true;
        try
        {
            TaskModelBudgetView next = await Task.Run(() =>
                store.SetBudgetAsync(
                    shown.TaskId, shown.RootTaskId, shown.Revision, limit));
            // Same guard as AccountAsync: a task or store switch during the call discards both the
            // returned view and the error.
            if (generation != _generation) return;
            _view = next; _amount = next.LimitUsd?.ToString(CultureInfo.InvariantCulture) ?? "";
            _error = null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or TimeoutException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        { if (generation != _generation) return; _error = "Could not change the budget. This task, another computer, or the root task may have changed; refresh and try again."; }
        finally { _saving = false; }
    }

    /// <summary>
    /// Each source position has a fixed sequence number so Blazor can diff renders. The outer
    /// details element wraps everything, including the refresh button and the error.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "sess-route-status");

        builder.OpenElement(2, "summary");
        builder.AddContent(3, "Provider USD budget ");
        // The summary adds the remaining amount only when a cap is set.
        if (_view is { LimitUsd: not null })
        {
            builder.OpenElement(4, "span");
            builder.AddMarkupContent(5, "· ");
            builder.AddContent(6, Money(_view.RemainingUsd));
            builder.AddContent(7, " remaining");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Held in a local so each button lambda keeps the view it was rendered from, even if _view
        // is replaced before the click.
        TaskModelBudgetView? shown = _view;
        if (shown is not null)
        {
            if (shown.LimitUsd is null)
            {
                builder.AddMarkupContent(8, "<p>No cap. Provider charges outside capped periods are unknown.</p>");
            }
            else
            {
                builder.OpenElement(9, "p");
                builder.AddContent(10, "Cap ");
                builder.AddContent(11, Money(shown.LimitUsd));
                builder.AddMarkupContent(12, " · ");
                builder.AddContent(13, Money(shown.CommittedUsd));
                builder.AddMarkupContent(14, " committed · ");
                builder.AddContent(15, Money(shown.HeldUsd));
                builder.AddMarkupContent(16, " held · ");
                builder.AddContent(17, Money(shown.RemainingUsd));
                builder.AddContent(18, " remaining");
                builder.CloseElement();
            }

            // Shown for any positive conservatively accounted amount, on root and inherited views
            // alike.
            if (shown.ConservativelyAccountedUsd > 0)
            {
                builder.OpenElement(19, "p");
                builder.AddContent(20, "Committed includes ");
                builder.AddContent(21, Money(shown.ConservativelyAccountedUsd));
                builder.AddContent(22, " accounted at full ceiling. Actual charges for these requests are unknown.");
                builder.CloseElement();
            }

            // One nested details element per uncertain charge; the account button inside appears
            // only on root-task views.
            foreach (TaskBudgetLiability liability in shown.UncertainCharges)
            {
                builder.OpenElement(23, "details");

                builder.OpenElement(24, "summary");
                builder.AddContent(25, liability.Provider);
                builder.AddContent(26, " / ");
                builder.AddContent(27, liability.Model);
                builder.AddMarkupContent(28, " · ");
                builder.AddContent(29, Money(liability.CeilingUsd));
                builder.AddContent(30, " uncertain");
                builder.CloseElement();

                builder.AddMarkupContent(31, "\n                ");

                builder.OpenElement(32, "p");
                builder.AddContent(33, "Request ");
                builder.AddContent(34, liability.Attempt);
                builder.AddMarkupContent(35, " · Source task ");
                builder.AddContent(36, liability.SourceTaskId);
                builder.AddMarkupContent(37, " · ");
                builder.AddContent(38, liability.Basis);
                builder.CloseElement();

                if (liability.MissingEvidence is not null)
                {
                    builder.OpenElement(39, "p");
                    builder.AddContent(40, liability.MissingEvidence);
                    builder.CloseElement();
                }

                if (shown.RootTaskId == shown.TaskId)
                {
                    builder.AddMarkupContent(41, "<p>Account the full ceiling to allow another paid request within the remaining budget. Later provider usage can replace this amount.</p>\n                    ");
                    builder.OpenElement(42, "button");
                    builder.AddAttribute(43, "class", "sess-btn");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "disabled", _saving);
                    // liability is the foreach variable, which C# scopes per iteration, so each
                    // button accounts its own attempt.
                    builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => AccountAsync(shown, liability.Attempt)));
                    builder.AddContent(47, "Account full ");
                    builder.AddContent(48, Money(liability.CeilingUsd));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (shown.HoldReason is not null)
            {
                builder.OpenElement(49, "p");
                builder.AddAttribute(50, "role", "status");
                builder.AddContent(51, shown.HoldReason);
                builder.CloseElement();
            }

            // A view whose RootTaskId equals its TaskId owns the budget and gets the input and
            // buttons; other tasks get a link built from the escaped root id.
            if (shown.RootTaskId == shown.TaskId)
            {
                builder.OpenElement(52, "label");
                builder.AddContent(53, "Task cap (USD) ");
                builder.OpenElement(54, "input");
                builder.AddAttribute(55, "type", "text");
                builder.AddAttribute(56, "inputmode", "decimal");
                builder.AddAttribute(57, "disabled", _saving);
                builder.AddAttribute(58, "value", BindConverter.FormatValue(_amount));
                // CreateBinder stores the text in _amount on change, and SetUpdatesAttributeName
                // marks this handler as the one that updates the value attribute.
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this,
                    value => _amount = value, _amount));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(60, "\n            ");

                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "sess-btn");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "disabled", _saving);
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => SaveAsync(shown, false)));
                builder.AddContent(66, "Save cap");
                builder.CloseElement();

                // Remove cap appears only while a cap exists; it passes clear, which skips parsing
                // and saves null.
                if (shown.LimitUsd is not null)
                {
                    builder.OpenElement(67, "button");
                    builder.AddAttribute(68, "class", "sess-btn");
                    builder.AddAttribute(69, "type", "button");
                    builder.AddAttribute(70, "disabled", _saving);
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => SaveAsync(shown, true)));
                    builder.AddContent(72, "Remove cap");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(73, "p");
                builder.AddContent(74, "Inherited from the ");
                builder.OpenElement(75, "a");
                builder.AddAttribute(76, "href", "/session/" + Uri.EscapeDataString(shown.RootTaskId));
                builder.AddContent(77, "root task");
                builder.CloseElement();
                builder.AddContent(78, ".");
                builder.CloseElement();
            }

            builder.AddMarkupContent(79, "<p>The cap covers model requests made by this computer for this task, its local children and reviews. Existing remote peer jobs have separate costs and can continue. A capped task cannot assign new remote work. Local inference still uses tokens and runtime.</p>");
        }

        // Refresh appears whenever a store is bound, even with no view, so a failed read can be
        // retried; it reads with reset, overwriting the typed amount.
        if (Store is not null)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "class", "sess-btn");
            builder.AddAttribute(82, "type", "button");
            builder.AddAttribute(83, "disabled", _saving);
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ReadAsync(true)));
            builder.AddContent(85, "Refresh budget");
            builder.CloseElement();
        }

        // The error renders last inside the details element, with role alert.
        if (_error is not null)
        {
            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "role", "alert");
            builder.AddContent(88, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
