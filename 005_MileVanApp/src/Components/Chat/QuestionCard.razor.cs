/*
 * Answers a question entry inline by combining chosen option labels with optional free text, then
 * hands the pair to OnAnswer, or calls OnSkip instead. A shared busy flag stops a second submit or
 * skip while one callback is still pending.
 */
using Microsoft.AspNetCore.Components;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Inline HITL selection card. A native question (options and/or free text) is answered
/// locally. Skip lets the agent decide. The control is native for keyboard and screen readers.
/// </summary>
public partial class QuestionCard : ComponentBase
{
    [Parameter, EditorRequired] public MileVan.Hosting.QuestionEntry Entry { get; set; } = null!;
    [Parameter] public EventCallback<(string? Text, IReadOnlyList<string> Selected)> OnAnswer { get; set; }
    [Parameter] public EventCallback OnSkip { get; set; }

    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    /// <summary>
    /// A per-instance random name keeps option groups of several cards on one page apart.
    /// </summary>
    private readonly string _group = "q-" + Guid.NewGuid().ToString("N");
    private string _text = "";
    private bool _busy;

    private bool CanSubmit => _selected.Count > 0 || !string.IsNullOrWhiteSpace(_text);

    private string Hint => Entry.Options.Count == 0
        ? "The agent waits for your answer"
        : Entry.AllowMultiple ? "Choose any that apply" : "Choose one";

    /// <summary>
    /// Multi-select flips the label's membership in the set, while single-select replaces the whole
    /// set with just this label.
    /// </summary>
    private void Toggle(string label)
    {
        if (Entry.AllowMultiple)
        {
            if (!_selected.Add(label))
                _selected.Remove(label);
        }
        else
        {
            _selected.Clear();
            _selected.Add(label);
        }
    }

    private async Task SubmitAsync()
    {
        if (_busy || !CanSubmit)
            return;
        _busy = true;
        try
        {
            // Blank text is sent as null and other text is trimmed, and the selection is sent as a
            // list copied from the set.
            await OnAnswer.InvokeAsync((string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(), _selected.ToList()));
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SkipAsync()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            await OnSkip.InvokeAsync();
        }
        finally
        {
            _busy = false;
        }
    }
}
