using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

/// <summary>One inline recovery action of a recovery notice, such as Retry or Edit.</summary>
/// <param name="Label">The button text.</param>
/// <param name="OnClick">Invoked when the button is pressed.</param>
public sealed record ChatNoticeAction(string Label, EventCallback OnClick)
{
    /// <summary>The tooltip of the button.</summary>
    public string? Title { get; init; }

    /// <summary>Whether the button is shown disabled.</summary>
    public bool Disabled { get; init; }

    /// <summary>The intent of the button; the kit picks the styling.</summary>
    public ChatNoticeActionStyle Style { get; init; }

    /// <summary>Optional leading icon text.</summary>
    public string? Icon { get; init; }
}
