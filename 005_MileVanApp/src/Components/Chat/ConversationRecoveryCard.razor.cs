using Microsoft.AspNetCore.Components;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Offers to continue a chat whose saved job was cut off before it finished (the app closed while it ran).
/// Nothing renders while <see cref="State"/> is null.
/// </summary>
public partial class ConversationRecoveryCard : ComponentBase
{
    /// <summary>The chat's title.</summary>
    [Parameter] public string? SessionTitle { get; set; }

    /// <summary>The saved job's state while it waits to be recovered.</summary>
    [Parameter] public string? State { get; set; }

    /// <summary>Continues the saved work.</summary>
    [Parameter] public EventCallback OnRecover { get; set; }
}
