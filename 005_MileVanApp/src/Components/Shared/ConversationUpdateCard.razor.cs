using Microsoft.AspNetCore.Components;
using MileVan.Hosting;

namespace MileVan.App.Components.Shared;

/// <summary>What a schedule's run did in a conversation, with a link to review it.</summary>
public partial class ConversationUpdateCard : ComponentBase
{
    /// <summary>The update shown.</summary>
    [Parameter, EditorRequired] public ConversationUpdate Update { get; set; } = null!;

    /// <summary>Where Review leads; no link without it.</summary>
    [Parameter] public string? DefaultReviewUrl { get; set; }
}
