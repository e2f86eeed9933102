using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SydeTor.Chat.Components;

/// <summary>
/// The composer's model button: shows the model and reasoning effort and opens a panel where the
/// host lists its models (<see cref="ChildContent"/>), the effort is chosen, and the host's
/// favorite and assistance controls sit.
/// </summary>
public class ChatModelControl : ComponentBase
{
    private readonly string _panelId = "chat-model-" + Guid.NewGuid().ToString("N");
    private bool _open;

    /// <summary>The selected model, without its effort.</summary>
    [Parameter] public string Model { get; set; } = "";

    /// <summary>Names the provider of the models listed.</summary>
    [Parameter] public string ProviderLabel { get; set; } = "Provider";

    /// <summary>The selected reasoning effort; empty for the model's default.</summary>
    [Parameter] public string Effort { get; set; } = "";

    /// <summary>The efforts the model offers; no effort choice is shown without any.</summary>
    [Parameter] public IReadOnlyList<string> Efforts { get; set; } = [];

    [Parameter] public EventCallback<string> EffortChanged { get; set; }

    [Parameter] public bool Disabled { get; set; }

    /// <summary>What the conversation's opinions and review are set to, shown beside their controls.</summary>
    [Parameter] public string? AssistanceSummary { get; set; }

    [Parameter] public RenderFragment? AssistanceControls { get; set; }

    [Parameter] public RenderFragment? FavoriteControls { get; set; }

    /// <summary>Raised each time the panel opens, so the host can load its lists.</summary>
    [Parameter] public EventCallback OnOpening { get; set; }

    /// <summary>The host's model list.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private string Label => string.IsNullOrWhiteSpace(Model) ? "Choose model"
        : string.IsNullOrWhiteSpace(Effort) ? Model : $"{Model} · {Effort}";

    /// <summary>Opens the panel; a disabled control stays closed.</summary>
    public async Task OpenAsync()
    {
        if (Disabled || _open) return;
        _open = true;
        StateHasChanged();
        await OnOpening.InvokeAsync();
    }

    private void Close() => _open = false;

    private Task ToggleAsync()
    {
        if (!_open) return OpenAsync();
        Close();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-model");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "chat-model__open");
        builder.AddAttribute(5, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(6, "aria-controls", _panelId);
        builder.AddAttribute(7, "disabled", Disabled);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.AddContent(9, Label);
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "id", _panelId);
            builder.AddAttribute(12, "class", "chat-model__panel");
            builder.AddAttribute(13, "role", "dialog");
            builder.AddAttribute(14, "aria-label", "Model");

            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "chat-model__provider");
            builder.AddContent(17, ProviderLabel);
            builder.CloseElement();
            builder.AddContent(18, ChildContent);

            if (Efforts.Count > 0)
            {
                builder.OpenElement(19, "label");
                builder.AddContent(20, "Reasoning ");
                builder.OpenElement(21, "select");
                builder.AddAttribute(22, "aria-label", "Reasoning effort");
                builder.AddAttribute(23, "value", Effort);
                builder.AddAttribute(24, "disabled", Disabled);
                builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => EffortChanged.InvokeAsync(e.Value?.ToString() ?? "")));
                builder.OpenElement(26, "option");
                builder.AddAttribute(27, "value", "");
                builder.AddContent(28, "Default");
                builder.CloseElement();
                foreach (var effort in Efforts)
                {
                    builder.OpenElement(29, "option");
                    builder.AddAttribute(30, "value", effort);
                    builder.AddContent(31, effort);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddContent(32, FavoriteControls);

            if (AssistanceControls is not null)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "chat-model__assistance");
                builder.AddContent(35, AssistanceControls);
                if (!string.IsNullOrWhiteSpace(AssistanceSummary))
                {
                    builder.OpenElement(36, "small");
                    builder.AddContent(37, AssistanceSummary);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "chat-model__close");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(42, "Done");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
