using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Chat.Components;

/// <summary>
/// Pinned models: a button that pins or unpins the current model, and the pinned models to pick from; a pinned model
/// that is not available now is shown but cannot be picked.
/// </summary>
public class ChatModelFavorites : ComponentBase
{
    /// <summary>The model in use, which the pin button pins or unpins; null hides the button.</summary>
    [Parameter] public ModelFavorite? Current { get; set; }

    [Parameter] public IReadOnlyList<ModelFavorite> Favorites { get; set; } = [];

    /// <summary>Raised to pin or unpin a model.</summary>
    [Parameter] public EventCallback<ModelFavoriteChange> OnChange { get; set; }

    /// <summary>Raised when a pinned model is picked.</summary>
    [Parameter] public EventCallback<ModelFavorite> OnSelect { get; set; }

    /// <summary>Whether a pinned model can be picked now; all can when unset.</summary>
    [Parameter] public Func<ModelFavorite, bool>? IsAvailable { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public string? Error { get; set; }

    private bool CurrentPinned => Current is { } current && Favorites.Contains(current);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-model-favorites");
        if (Current is { } current)
        {
            var pinned = CurrentPinned;
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "chat-model-favorites__pin");
            builder.AddAttribute(5, "aria-pressed", pinned ? "true" : "false");
            builder.AddAttribute(6, "disabled", Disabled);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnChange.InvokeAsync(new ModelFavoriteChange(current, !pinned))));
            builder.AddContent(8, pinned ? $"Unpin {current.Model}" : $"Pin {current.Model}");
            builder.CloseElement();
        }
        if (Favorites.Count > 0)
        {
            builder.OpenElement(9, "ul");
            builder.AddAttribute(10, "class", "chat-model-favorites__list");
            builder.AddAttribute(11, "aria-label", "Pinned models");
            foreach (var favorite in Favorites)
            {
                var available = IsAvailable?.Invoke(favorite) ?? true;
                builder.OpenElement(12, "li");
                builder.SetKey(favorite);
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "class", "chat-model-favorites__item" + (favorite == Current ? " is-current" : ""));
                builder.AddAttribute(16, "disabled", Disabled || !available);
                builder.AddAttribute(17, "title", available ? $"{favorite.Provider} · {favorite.Model}" : "Not available now");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(favorite)));
                builder.AddContent(19, favorite.Lane is { Length: > 0 } lane ? $"{favorite.Model} ({lane})" : favorite.Model);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "chat-model-favorites__error");
            builder.AddAttribute(22, "role", "status");
            builder.AddContent(23, Error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
