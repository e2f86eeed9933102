using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.Hosting;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Queue of prompts submitted while a conversation is running. Shown only when
/// something is queued.
///
/// Every queued item has Edit and Delete. Edit lets the person correct a prompt
/// before it runs but keeps it queued; Delete removes one they no longer want.
/// </summary>
public class QueuedMessages : ComponentBase
{
    /// <summary>
    /// Id of the item whose editor is open; null means none, so at most one item is edited at a
    /// time.
    /// </summary>
    private string? _editingId;
    /// <summary>
    /// Working copy of the prompt being edited; the queued item keeps its text until the edit is
    /// saved.
    /// </summary>
    private string _editText = "";

    /// <summary>The pending prompts, in run order.</summary>
    [Parameter] public IReadOnlyList<ConversationRunner.QueuedTurn> Items { get; set; } = [];

    /// <summary>
    /// Whether a turn is running right now. Only then is "Steer now" offered, since
    /// steering stops the current turn to continue with the chosen item.
    /// </summary>
    [Parameter] public bool IsRunning { get; set; }

    /// <summary>Holds "Steer now" (shown, not clickable) while the destination cannot take a message.</summary>
    [Parameter] public bool SteerDisabled { get; set; }

    /// <summary>Remove a queued prompt by id.</summary>
    [Parameter] public EventCallback<string> OnRemove { get; set; }

    /// <summary>
    /// Stop the current turn and continue with the queued prompt of the given id.
    /// </summary>
    [Parameter] public EventCallback<string> OnSteer { get; set; }

    /// <summary>
    /// Replace a queued prompt's text, keeping it queued. Returns false when the edit
    /// was not applied, so the editor stays open to retry.
    /// </summary>
    [Parameter] public Func<string, string, Task<bool>>? OnEdit { get; set; }

    /// <summary>
    /// Starts editing from the item's current text, replacing any unsaved edit of another item.
    /// </summary>
    private void BeginEdit(ConversationRunner.QueuedTurn item)
    {
        _editingId = item.Id;
        _editText = item.Text;
    }

    private async Task SaveAsync()
    {
        // The editor closes only when an edit handler exists and reports success; with no handler
        // Save keeps it open.
        if (_editingId is { } id && OnEdit is not null && await OnEdit(id, _editText))
            _editingId = null;
        // On failure keep the editor open so nothing typed is lost.
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered when the queue is empty, not even the container.
        if (Items.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sess-queue");
        builder.AddAttribute(2, "role", "list");
        builder.AddAttribute(3, "aria-label", "Queued messages");
        // Keydown is stopped at the queue container so typing in the edit box does not reach key
        // handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(4, "onkeydown", true);

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "sess-queue__label");
        builder.AddContent(7, "Queued follow-ups (");
        builder.AddContent(8, Items.Count);
        builder.AddContent(9, ")");
        builder.CloseElement();

        foreach (var item in Items)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sess-queue__item");
            builder.AddAttribute(12, "role", "listitem");
            builder.AddAttribute(13, "data-queued-id", item.Id);
            // Keying by id keeps each row, and an open editor with its typed text, attached to the
            // right item when items are removed or reordered.
            builder.SetKey(item.Id);

            // Matching by id means the editor follows its item even if the list is refreshed while
            // open; if the item leaves the list, no editor is shown.
            if (_editingId == item.Id)
            {
                builder.OpenElement(14, "textarea");
                builder.AddAttribute(15, "class", "sc-input");
                builder.AddAttribute(16, "aria-label", "Edit queued prompt");
                builder.AddAttribute(17, "rows", "3");
                builder.AddAttribute(18, "value", BindConverter.FormatValue(_editText));
                // Bound on change, so the text is committed when the box loses focus, which
                // happens before the Save click is handled.
                builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => _editText = value!, _editText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.AddMarkupContent(20, " ");

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "sess-queue__actions");

                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "class", "sess-btn sess-btn--primary");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddContent(27, "Save edit");
                builder.CloseElement();

                builder.AddMarkupContent(28, " ");

                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                builder.AddAttribute(31, "class", "sess-btn");
                // Cancel only closes the editor; the queued prompt is untouched and the discarded
                // text is replaced on the next Edit.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editingId = null; }));
                builder.AddContent(33, "Cancel edit");
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "sess-queue__prompt");
                builder.AddAttribute(36, "title", item.Text);
                builder.AddContent(37, item.Text);
                builder.CloseElement();

                builder.AddMarkupContent(38, " ");

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "sess-queue__actions");

                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "sess-muted");
                builder.AddContent(43, item.Lane);
                builder.AddContent(44, " ");
                // A model override, when present, is appended after a separator; otherwise nothing
                // follows the lane.
                builder.AddContent(45, item.ModelOverride is { } model ? "· " + model : "");
                builder.CloseElement();

                if (item.Attachments.Count > 0)
                {
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "sess-muted");
                    // The tooltip lists every attachment file name, while the visible text shows
                    // only the count.
                    builder.AddAttribute(48, "title", string.Join(", ", item.Attachments.Select(attachment => attachment.FileName)));
                    builder.AddMarkupContent(49, "· ");
                    builder.AddContent(50, item.Attachments.Count);
                    builder.AddContent(51, " file(s)");
                    builder.CloseElement();
                }

                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "class", "sess-btn");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(item)));
                builder.AddContent(56, "Edit");
                builder.CloseElement();

                builder.AddMarkupContent(57, " ");

                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "class", "sess-btn");
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(item.Id)));
                builder.AddContent(62, "Delete");
                builder.CloseElement();

                // Steer is offered only while a turn runs, since with nothing running there is no
                // turn to stop.
                if (IsRunning)
                {
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "type", "button");
                    builder.AddAttribute(65, "class", "sess-btn");
                    builder.AddAttribute(69, "disabled", SteerDisabled);
                    builder.AddAttribute(66, "title", "Stop the current turn and continue with this correction, preserving saved work");
                    builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSteer.InvokeAsync(item.Id)));
                    builder.AddContent(68, "Steer now");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
