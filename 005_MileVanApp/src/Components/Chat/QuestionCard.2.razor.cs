/*
 * Renders an agent question in one of two layouts, chosen on each render by Entry.IsPending: an
 * interactive form with radio buttons or checkboxes, an optional free-text box, and Submit and
 * Skip, or a read-only summary of how the question was resolved. The choices and the typed text
 * live only in private fields. Toggle updates them from option change events, and SubmitAsync or
 * SkipAsync pass the result to the parent through OnAnswer or OnSkip. The card never marks the
 * entry resolved itself; the summary appears only once the parent supplies an Entry whose
 * IsPending is false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.Hosting;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Card for a question from the agent. While <see cref="QuestionEntry.IsPending"/> it shows
/// the question, its options and, where allowed, a free-text answer, with Submit and Skip.
/// Once resolved it shows the chosen options and answer, or that the question was skipped.
/// </summary>
public class QuestionCard : ComponentBase
{
    /// <summary>
    /// Chosen option labels, compared ordinally, so labels that differ only in case count as
    /// different options. In single-choice mode it holds at most one label.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    /// <summary>
    /// A name unique to each instance for the input group, so radio buttons in two cards on the
    /// same page never share a group.
    /// </summary>
    private readonly string _group = "q-" + Guid.NewGuid().ToString("N");
    private string _text = "";
    /// <summary>
    /// True while a parent callback is awaited. It blocks a second Submit or Skip and drives every
    /// disabled attribute in the form.
    /// </summary>
    private bool _busy;

    [Parameter, EditorRequired] public QuestionEntry Entry { get; set; } = null!;
    [Parameter] public EventCallback<(string? Text, IReadOnlyList<string> Selected)> OnAnswer { get; set; }
    [Parameter] public EventCallback OnSkip { get; set; }

    /// <summary>
    /// Text of only spaces with no option chosen leaves Submit disabled; one checked option or any
    /// visible text enables it.
    /// </summary>
    private bool CanSubmit => _selected.Count > 0 || !string.IsNullOrWhiteSpace(_text);

    private string Hint => Entry.Options.Count == 0
        ? "The agent waits for your answer"
        : Entry.AllowMultiple ? "Choose any that apply" : "Choose one";

    private void Toggle(string label)
    {
        if (Entry.AllowMultiple)
        {
            // Add returns false when the label is already present, so a second change on the same
            // option removes it.
            if (!_selected.Add(label)) _selected.Remove(label);
        }
        else
        {
            // Clearing first keeps the set in step with the single checked radio button.
            _selected.Clear();
            _selected.Add(label);
        }
    }

    private async Task SubmitAsync()
    {
        // CanSubmit is checked again here because the button's disabled state reflects only the
        // last render.
        if (_busy || !CanSubmit) return;

        _busy = true;
        try
        {
            // Text is trimmed, and text of only spaces becomes null. The selection is copied into
            // a new list, so later toggles do not change what the parent received; its order
            // follows the set's enumeration, not click order.
            await OnAnswer.InvokeAsync((string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(), _selected.ToList()));
        }
        finally { _busy = false; }
    }

    private async Task SkipAsync()
    {
        // Skip needs no selection or text; only a callback already in flight blocks it.
        if (_busy) return;

        _busy = true;
        try
        {
            await OnSkip.InvokeAsync();
        }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The resolved layout uses sequence numbers 57–75, separate from the pending layout's
        // 0–56, so the renderer treats the two layouts as different content when the entry flips.
        if (!Entry.IsPending)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "sess-question sess-question--done");
            builder.AddAttribute(59, "role", "status");
            builder.AddAttribute(60, "aria-live", "polite");
            builder.AddAttribute(61, "data-testid", "question-answer");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "sess-question__head");
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "sess-question__text");
            builder.AddContent(66, Entry.Question);
            builder.CloseElement();
            builder.CloseElement();

            // Comparing with true sends both null and false to the "Skipped" text.
            if (Entry.Answered == true)
            {
                if (Entry.Selected.Count > 0)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "sess-question__chosen");
                    foreach (var chosen in Entry.Selected)
                    {
                        builder.OpenElement(69, "span");
                        builder.AddAttribute(70, "class", "sess-chip sess-chip--lane");
                        builder.AddContent(71, chosen);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(Entry.Answer))
                {
                    builder.OpenElement(72, "p");
                    builder.AddAttribute(73, "class", "sess-question__answer");
                    builder.AddContent(74, Entry.Answer);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(75, "<p class=\"sess-question__answer sess-muted\">Skipped: the agent decided.</p>");
            }

            builder.CloseElement();
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-question");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Question from the agent");
        builder.AddAttribute(4, "data-testid", "question-card");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sess-question__head");
        builder.OpenElement(7, "strong");
        builder.AddAttribute(8, "class", "sess-question__text");
        builder.AddContent(9, Entry.Question);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Entry.Context))
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "sess-question__context");
            builder.AddContent(12, Entry.Context);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Entry.Options.Count > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sess-question__options");
            foreach (var option in Entry.Options)
            {
                // The checked state is rebuilt from _selected on every render rather than read
                // back from the browser.
                var isOn = _selected.Contains(option.Label);

                builder.OpenElement(15, "label");
                builder.AddAttribute(16, "class", "sess-question__option " + (isOn ? "sess-question__option--on" : ""));

                builder.OpenElement(17, "input");
                builder.AddAttribute(18, "type", Entry.AllowMultiple ? "checkbox" : "radio");
                builder.AddAttribute(19, "name", _group);
                builder.AddAttribute(20, "checked", isOn);
                builder.AddAttribute(21, "disabled", _busy);
                // Each iteration's lambda captures its own option, so every input toggles only its
                // own label; the change event's value is ignored.
                builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(option.Label)));
                builder.CloseElement();

                builder.AddMarkupContent(23, " ");

                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "sess-question__label");
                builder.AddContent(26, option.Label);
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(option.Description))
                {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "sess-question__description");
                    builder.AddContent(29, option.Description);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (Entry.AllowFreeText)
        {
            builder.OpenElement(30, "textarea");
            builder.AddAttribute(31, "class", "sess-question__input");
            builder.AddAttribute(32, "rows", "2");
            builder.AddAttribute(33, "placeholder", Entry.Options.Count > 0 ? "Or answer in your own words" : "Your answer");
            builder.AddAttribute(34, "disabled", _busy);
            // This is a manual two-way binding: oninput writes _text on every keystroke, so
            // CanSubmit and the Submit button follow the typing without waiting for a blur.
            builder.AddAttribute(35, "value", BindConverter.FormatValue(_text));
            builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value!, _text));
            // Tells the renderer that the event updates the value attribute, so the browser's
            // current text is kept when the binding re-renders.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "sess-question__actions");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "sess-btn sess-btn--primary");
        // Submit is disabled both while a callback runs and while there is nothing to send,
        // matching the checks in SubmitAsync.
        builder.AddAttribute(42, "disabled", _busy || !CanSubmit);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddContent(44, "Submit");
        builder.CloseElement();

        builder.AddMarkupContent(45, " ");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "sess-btn");
        builder.AddAttribute(49, "disabled", _busy);
        builder.AddAttribute(50, "title", "Let the agent decide");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
        builder.AddContent(52, "Skip");
        builder.CloseElement();

        builder.AddMarkupContent(53, " ");

        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "sess-question__hint");
        builder.AddContent(56, Hint);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
