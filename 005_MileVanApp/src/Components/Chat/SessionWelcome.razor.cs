/*
 * Holds the welcome screen's quick-command table and two helpers that split a label at its first
 * space. For "/goal objective", CommandName gives "/goal" and CommandArgument gives " objective".
 * A label without a space, such as "/plan", gives "/plan" and an empty argument.
 */
using Microsoft.AspNetCore.Components;

namespace MileVan.App.Components.Chat;

/// <summary>
/// First-session empty state: quick commands to start with and an overview of what the app
/// can do.
/// </summary>
public partial class SessionWelcome : ComponentBase
{
    private static readonly (string Label, string Command, string Title)[] QuickCommands =
    [
        ("/plan", "/plan ", "Investigate first, then propose a plan"),
        ("/goal objective", "/goal ", "Keep working toward a verified outcome"),
        ("/compare", "/compare ", "Have models answer and review each other"),
        ("/history words", "/history ", "Search chats across your projects"),
        ("/help", "/help ", "Explain every command")
    ];

    [Parameter]
    public bool HasProject { get; set; }

    [Parameter]
    public EventCallback<string> OnChoose { get; set; }

    private static string CommandName(string label) => label.Split(' ', 2)[0];

    private static string CommandArgument(string label) =>
        label.Split(' ', 2) is [_, var argument] ? " " + argument : "";
}
