/*
 * Renders a button and a modal dialog for editing per-turn assistance options: asking other models
 * for opinions before work and a read-only review before finishing. Opening copies the bound Value
 * into private draft fields, reports Revision through OnEditing, shows the dialog through ChatJs,
 * and then awaits OnOpening with a loading flag set; afterwards a pinned reviewer may be dropped.
 * Controls in the dialog change only the draft fields. ApplyAsync builds a new
 * TurnAssistanceOptions from the drafts, resolves keys against the current lists, validates it,
 * and raises ValueChanged before closing. The render tree is built by hand with fixed sequence
 * numbers.
 */
namespace SydeTor.Chat.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SydeTor.Abstractions.Collaboration;

public class ChatAssistanceControl : ComponentBase
{
    /// <summary>
    /// Unique per instance: it is the heading id that aria-labelledby points at and the prefix of
    /// the radio group name, so two controls on one page never share a radio group. The "N" format
    /// gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _title = "assistance-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Filled by the element reference capture during rendering and passed to the showDialog and
    /// closeDialog script calls, so it is only usable after the first render.
    /// </summary>
    private ElementReference _dialog;
    [Inject]
    private IJSRuntime JS { get; set; } = default!;
    [Parameter]
    public TurnAssistanceOptions Value { get; set; } = new();
    [Parameter]
    public EventCallback<TurnAssistanceOptions> ValueChanged { get; set; }
    [Parameter]
    public IReadOnlyList<AssistanceModelChoice> Choices { get; set; } = [];
    [Parameter]
    public IReadOnlyList<AssistanceModelChoice>? ReviewChoices { get; set; }
    [Parameter]
    public long Revision { get; set; }
    [Parameter]
    public EventCallback<long> OnEditing { get; set; }
    /// <summary>
    /// Awaited after the dialog is already visible, so the parent can load or refresh Choices while
    /// the "Loading" hints are shown.
    /// </summary>
    [Parameter]
    public EventCallback OnOpening { get; set; }
    [Parameter]
    public bool Disabled { get; set; }
    /// <summary>
    /// Draft copies of the option fields; OpenAsync reloads them from Value on every open, so a
    /// cancelled edit is discarded.
    /// </summary>
    private bool _opinions;
    private bool _review;
    private bool _saving;
    private bool _recommendOpinions;
    /// <summary>
    /// True means the reviewer is left to Auto; whenever it is set true, _reviewer is also cleared
    /// to an empty string.
    /// </summary>
    private bool _recommendReviewer;
    private int _opinionCount = 1;
    private string _reviewer = "";
    private bool _loadingChoices;
    private string _search = "", _reviewSearch = "";
    private string? _problem;
    /// <summary>
    /// Holds opinion model keys compared by ordinal, case-sensitive matching; it may contain keys
    /// that the current search hides.
    /// </summary>
    private HashSet<string> _selected = new(StringComparer.Ordinal);
    private string Description => Value.Enabled ? Value.Summary : "Ask other models for advice or request an independent review";
    private IReadOnlyList<AssistanceModelChoice> EffectiveReviewChoices => ReviewChoices ?? Choices;
    /// <summary>
    /// Only non-empty when a separate review list is supplied and is shorter than Choices; the
    /// leading space lets it follow the hint sentence directly.
    /// </summary>
    private string ReviewFilterNote => ReviewChoices is not null && ReviewChoices.Count < Choices.Count
        ? $" Only models that support read-only review are listed."
        : "";
    /// <summary>
    /// An empty string matches the Auto option, so the select shows Auto whenever the reviewer is
    /// not pinned.
    /// </summary>
    private string SelectedReviewValue => _recommendReviewer ? "" : _reviewer;
    /// <summary>
    /// Lazily evaluated and capped at 150 entries; each enumeration in the render runs the filter
    /// again.
    /// </summary>
    private IEnumerable<AssistanceModelChoice> Matches => FilterChoices(Choices, _search).Take(150);
    private IEnumerable<AssistanceModelChoice> ReviewerMatches
    {
        get
        {
            // Capped at 250 entries. If a pinned reviewer is filtered out by the search, it is put
            // back at index 0 so the select still has an option for its value; for example,
            // reviewer "x" with search "gpt" still lists "x" first. A pinned key absent from the
            // whole list is not added.
            var all = EffectiveReviewChoices;
            var matches = FilterChoices(all, _reviewSearch).Take(250).ToList();
            if (!_recommendReviewer && !string.IsNullOrEmpty(_reviewer) && matches.All(c => c.Key != _reviewer))
            {
                var selected = all.FirstOrDefault(c => c.Key == _reviewer);
                if (selected is not null)
                {
                    matches.Insert(0, selected);
                }
            }
            return matches;
        }
    }

    /// <summary>
    /// A blank or whitespace query returns the source unchanged; otherwise a choice matches when
    /// its Model, Provider or RouteName contains the query, ignoring case, and a null RouteName
    /// counts as no match.
    /// </summary>
    private static IEnumerable<AssistanceModelChoice> FilterChoices(IReadOnlyList<AssistanceModelChoice> source, string query)
        => string.IsNullOrWhiteSpace(query)
            ? source
            : source.Where(c => c.Model.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Provider.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (c.RouteName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));

    private void OnReviewerChanged(ChangeEventArgs e)
    {
        // The Auto option has an empty value, so an empty or missing value switches back to Auto;
        // any other value pins that key.
        var value = e.Value?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            _recommendReviewer = true;
            _reviewer = "";
            return;
        }
        _recommendReviewer = false;
        _reviewer = value;
    }

    private async Task OpenAsync()
    {
        // Draft fields are reset from Value before anything is awaited, so the first render of the
        // dialog already shows the saved settings.
        _recommendOpinions = Value.RecommendOpinionModels;
        _recommendReviewer = Value.RecommendReviewer;
        _opinionCount = Value.OpinionCount;
        _opinions = Value.GetOpinionsFirst;
        _review = Value.ReviewBeforeFinishing;
        // A new set is built so toggling checkboxes cannot change the collection held by Value.
        _selected = Value.OpinionModels.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        _reviewer = Value.Reviewer?.Key ?? "";
        _search = "";
        _reviewSearch = "";
        _problem = null;
        // Runs before the dialog is shown, which lets the parent note the revision being edited.
        await OnEditing.InvokeAsync(Revision);
        await ChatJs.InvokeVoidAsync(JS, "showDialog", _dialog);
        _loadingChoices = true;
        // Forces a render so the loading hints appear while OnOpening is still running.
        StateHasChanged();
        try
        {
            await OnOpening.InvokeAsync();
        }
        finally
        {
            // Cleared even when OnOpening throws; in that case the exception leaves the method and
            // the reviewer check below does not run.
            _loadingChoices = false;
        }
        // When a review-capable list is supplied and, once OnOpening has loaded the models, no
        // longer contains the pinned reviewer, the dialog falls back to Auto and says why. When
        // ReviewChoices is null there is nothing to check against, so the pin is kept.
        if (_review && !_recommendReviewer && !string.IsNullOrEmpty(_reviewer)
            && ReviewChoices is not null && ReviewChoices.All(c => c.Key != _reviewer))
        {
            // The message names the reviewer from the saved Value, because _reviewer holds only
            // the key.
            _problem = $"Previously pinned reviewer ({Value.Reviewer?.Provider}/{Value.Reviewer?.Model}) cannot run read-only review. Pick Auto or another review model.";
            _recommendReviewer = true;
            _reviewer = "";
        }
    }

    /// <summary>
    /// Adding a key that is present or removing one that is absent leaves the set unchanged, so
    /// repeated change events are harmless.
    /// </summary>
    private void Toggle(string key, bool enabled)
    {
        if (enabled)
        {
            _selected.Add(key);
        }
        else
        {
            _selected.Remove(key);
        }
    }

    /// <summary>
    /// Closes the dialog without touching Value; unapplied drafts are replaced on the next open.
    /// </summary>
    private Task CloseAsync() => ChatJs.InvokeVoidAsync(JS, "closeDialog", _dialog);

    private async Task ApplyAsync()
    {
        // Keys in Choices and in the effective review list must be unique, since ToDictionary
        // throws on duplicates, and these lookups run outside the try block below.
        var byKey = Choices.ToDictionary(c => c.Key, StringComparer.Ordinal);
        var reviewerByKey = EffectiveReviewChoices.ToDictionary(c => c.Key, StringComparer.Ordinal);
        var options = new TurnAssistanceOptions
        {
            RecommendOpinionModels = _recommendOpinions,
            RecommendReviewer = _recommendReviewer,
            OpinionCount = _opinionCount,
            GetOpinionsFirst = _opinions,
            ReviewBeforeFinishing = _review
        };
        // Each selected key is taken from the current Choices, else from the previously saved
        // opinion models, so a saved pick survives when Choices lacks it; a key found in neither
        // is dropped.
        options.OpinionModels = _selected.Select(k => byKey.GetValueOrDefault(k)
            ?? Value.OpinionModels.FirstOrDefault(c => c.Key == k))
            .Where(c => c is not null)
            .Cast<AssistanceModelChoice>().ToArray();
        // With Auto the reviewer is null. A pinned key is looked up in the effective review list;
        // if it is missing there, the saved reviewer is reused only when no separate review list
        // exists and its key matches, otherwise Reviewer stays null while RecommendReviewer is
        // false.
        options.Reviewer = _recommendReviewer ? null
            : (reviewerByKey.GetValueOrDefault(_reviewer)
                ?? (ReviewChoices is null && Value.Reviewer?.Key == _reviewer ? Value.Reviewer : null));
        // A non-null result is shown as the error and nothing is saved; a null result also clears
        // any earlier error.
        var problem = options.Validate();
        _problem = problem;
        if (problem is not null)
        {
            return;
        }
        // Disables the Apply button and changes its text until the save attempt ends.
        _saving = true;
        try
        {
            // The dialog closes only after the parent accepted the new options, so when
            // ValueChanged throws, the dialog stays open with the drafts intact.
            await ValueChanged.InvokeAsync(options);
            await CloseAsync();
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException message is shown as it is; every other exception from
            // saving or closing gets the generic text below.
            _problem = ex.Message;
        }
        catch (Exception)
        {
            _problem = "The options could not be saved. Your choices are still here; try again.";
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Sequence numbers are tied to positions in this method, not to data: loop bodies reuse the
    /// same numbers on each pass, and branches use separate ranges so the diff can tell them apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "chat-assistance__open");
        builder.AddAttribute(3, "title", Description);
        // Because this goes through an EventCallback, the component renders again after OpenAsync
        // completes, on top of its own explicit StateHasChanged.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        // Disables only the opener button; an already open dialog keeps working.
        builder.AddAttribute(5, "disabled", Disabled);
        builder.AddAttribute(6, "aria-label", "Opinions and review");
        builder.AddMarkupContent(7, "<span aria-hidden=\"true\">&#9678;</span> Opinions &amp; review ");
        builder.OpenElement(8, "small");
        builder.AddContent(9, Value.Enabled ? Value.Summary : "Off");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "dialog");
        builder.AddAttribute(12, "class", "chat-assistance");
        builder.AddAttribute(13, "aria-labelledby", _title);
        // Key presses inside the dialog stop here instead of reaching handlers on parent elements.
        builder.AddEventStopPropagationAttribute(14, "onkeydown", true);
        builder.AddElementReferenceCapture(15, reference => _dialog = reference);

        builder.OpenElement(16, "h2");
        builder.AddAttribute(17, "id", _title);
        builder.AddContent(18, "Opinions & review");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");
        builder.AddMarkupContent(20, "<p>Optional help for this conversation. Extra models can add time and usage charges.</p>\n\n    ");

        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "chat-assistance__toggle");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "checkbox");
        // Two-way binding by hand: the checked attribute shows the draft, the binder writes the
        // parsed bool back, and the updates-attribute call tells the renderer that the change
        // event itself updates checked.
        builder.AddAttribute(25, "checked", BindConverter.FormatValue(_opinions));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => _opinions = value, _opinions));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(27, " Get opinions first");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n    ");
        builder.AddMarkupContent(29, "<p>Ask models to suggest approaches before work starts. The working agent considers their advice.</p>");

        if (_opinions)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "chat-assistance__section");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "chat-assistance__modes");
            builder.AddAttribute(34, "role", "radiogroup");
            builder.AddAttribute(35, "aria-label", "Opinion model selection");

            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "chat-assistance__mode");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "radio");
            // Both radios share this per-instance name so the browser treats them as one group.
            builder.AddAttribute(40, "name", _title + "-opinions-mode");
            builder.AddAttribute(41, "checked", _recommendOpinions);
            // Each radio sets the flag explicitly, and the checked attributes are recomputed on
            // every render from that flag.
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _recommendOpinions = true));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n                    ");
            builder.AddMarkupContent(44, "<span>Recommended (auto)</span>");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                ");

            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", "chat-assistance__mode");
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "radio");
            builder.AddAttribute(50, "name", _title + "-opinions-mode");
            builder.AddAttribute(51, "checked", !_recommendOpinions);
            builder.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _recommendOpinions = false));
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                    ");
            builder.AddMarkupContent(54, "<span>Pick specific models</span>");
            builder.CloseElement();

            builder.CloseElement();

            if (_recommendOpinions)
            {
                builder.OpenElement(55, "label");
                builder.AddMarkupContent(56, "Number of opinions\n                    ");
                builder.OpenElement(57, "select");
                builder.AddAttribute(58, "aria-label", "Number of opinions");
                builder.AddAttribute(59, "value", BindConverter.FormatValue(_opinionCount));
                // The binder parses the chosen option back into an int; the offered values are 1
                // through 4.
                builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => _opinionCount = value, _opinionCount));
                builder.SetUpdatesAttributeName("value");
                for (var count = 1; count <= 4; count++)
                {
                    builder.OpenElement(61, "option");
                    builder.AddAttribute(62, "value", count);
                    builder.AddContent(63, count);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                ");
                builder.AddMarkupContent(65, "<p>Model Scout picks from your available models. Choose <strong>Pick specific models</strong> above to pin exact ones.</p>");
            }
            else
            {
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "type", "search");
                builder.AddAttribute(68, "aria-label", "Search opinion models");
                builder.AddAttribute(69, "placeholder", "Search provider or model...");
                builder.AddAttribute(70, "value", BindConverter.FormatValue(_search));
                builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n                ");

                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "chat-assistance__models");
                builder.AddAttribute(75, "role", "group");
                builder.AddAttribute(76, "aria-label", "Opinion models");
                // Listed checkboxes reflect _selected, so picks hidden by the search stay selected
                // and reappear when the search changes.
                foreach (var choice in Matches)
                {
                    builder.OpenElement(77, "label");
                    builder.OpenElement(78, "input");
                    builder.AddAttribute(79, "type", "checkbox");
                    builder.AddAttribute(80, "checked", _selected.Contains(choice.Key));
                    builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => Toggle(choice.Key, e.Value is bool on && on)));
                    builder.CloseElement();
                    builder.AddContent(82, " ");
                    builder.OpenElement(83, "span");
                    builder.AddContent(84, choice.Model);
                    builder.OpenElement(85, "small");
                    builder.AddContent(86, choice.RouteName ?? choice.Provider);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Enumerates Matches a second time, running the filter again, to decide whether to
                // show the empty message.
                if (!Matches.Any())
                {
                    builder.AddMarkupContent(87, "<p>No matching models.</p>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n                ");

                builder.OpenElement(89, "small");
                // The count covers every selected key, including those hidden by the current
                // search.
                builder.AddContent(90, _selected.Count);
                builder.AddContent(91, " selected / up to 4");
                builder.AddContent(92, _loadingChoices ? " · Loading models..." : "");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(93, "label");
        builder.AddAttribute(94, "class", "chat-assistance__toggle");
        builder.OpenElement(95, "input");
        builder.AddAttribute(96, "type", "checkbox");
        builder.AddAttribute(97, "checked", BindConverter.FormatValue(_review));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => _review = value, _review));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(99, " Review before finishing");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n    ");
        builder.AddMarkupContent(101, "<p>A fresh agent inspects the work read-only. The working agent addresses the review before its final answer.</p>");

        if (_review)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "chat-assistance__section");

            // The filter box is only offered for lists of more than 8 models; OpenAsync clears its
            // text on each open.
            if (EffectiveReviewChoices.Count > 8)
            {
                builder.OpenElement(104, "input");
                builder.AddAttribute(105, "type", "search");
                builder.AddAttribute(106, "aria-label", "Filter review models");
                builder.AddAttribute(107, "placeholder", "Filter review models...");
                builder.AddAttribute(108, "value", BindConverter.FormatValue(_reviewSearch));
                builder.AddAttribute(109, "oninput", EventCallback.Factory.CreateBinder(this, value => _reviewSearch = value, _reviewSearch));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.OpenElement(110, "label");
            builder.AddMarkupContent(111, "Review model\n                ");
            builder.OpenElement(112, "select");
            builder.AddAttribute(113, "aria-label", "Review agent");
            // Set as a plain attribute rather than bound; OnReviewerChanged updates the drafts,
            // and the next render recomputes it.
            builder.AddAttribute(114, "value", SelectedReviewValue);
            builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnReviewerChanged));
            builder.OpenElement(116, "option");
            // Added without a value, so it renders with an empty value, which OnReviewerChanged
            // maps to Auto.
            builder.AddAttribute(117, "value");
            builder.AddMarkupContent(118, "Auto — Recommended by Model Scout");
            builder.CloseElement();
            foreach (var choice in ReviewerMatches)
            {
                builder.OpenElement(119, "option");
                builder.AddAttribute(120, "value", choice.Key);
                builder.AddContent(121, choice.RouteName ?? choice.Provider);
                builder.AddContent(122, " / ");
                builder.AddContent(123, choice.Model);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Both hints append the filter note and, while OnOpening runs, a loading notice, since
            // the list may grow once it finishes.
            if (_recommendReviewer)
            {
                builder.OpenElement(124, "p");
                builder.AddContent(125, "Model Scout picks a different available model in a fresh read-only context. Pick any model above to pin it.");
                builder.AddContent(126, ReviewFilterNote);
                builder.AddContent(127, _loadingChoices ? " Loading more models..." : "");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(128, "p");
                builder.AddContent(129, "Pinned for read-only review before the final answer.");
                builder.AddContent(130, ReviewFilterNote);
                builder.AddContent(131, _loadingChoices ? " Loading more models..." : "");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Errors from reopening, validation or saving all land here; role alert makes assistive
        // technology announce the message.
        if (_problem is not null)
        {
            builder.OpenElement(132, "p");
            builder.AddAttribute(133, "class", "chat-assistance__error");
            builder.AddAttribute(134, "role", "alert");
            builder.AddContent(135, _problem);
            builder.CloseElement();
        }

        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "chat-assistance__actions");
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "type", "button");
        // Cancel neither validates nor raises ValueChanged.
        builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(141, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n        ");
        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "class", "chat-assistance__apply");
        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        // Stays disabled while ValueChanged and the close call are awaited, so Apply cannot start
        // a second save in the meantime.
        builder.AddAttribute(147, "disabled", _saving);
        builder.AddContent(148, _saving ? "Saving..." : "Apply");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
