using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Pages;
using MileVan.Hosting;
using SydeTor.Coding.Actions;

namespace MileVan.App.Components.Chat;

/// <summary>The cards that a chat's activity panel draws from its runners' state.</summary>
public static class RunnerCards
{
    /// <summary>The card of the action still running for <paramref name="page"/>'s chat, with Stop; null when none runs.</summary>
    public static RenderFragment? ActiveRunCard(this CodingActionRunner runner, Session page) =>
        runner.ActiveRuns.FirstOrDefault(run => run.SessionId == page.SessionId) is not { } active ? null : builder =>
        {
            builder.OpenComponent<ActionRunCard>(0);
            builder.AddComponentParameter(1, nameof(ActionRunCard.Run), active);
            builder.AddComponentParameter(2, nameof(ActionRunCard.OnStop), EventCallback.Factory.Create<string>(page, runner.StopAsync));
            builder.CloseComponent();
        };

    /// <summary>
    /// The card of a queue paused between turns while follow-ups wait in it, with Run them; null otherwise.
    /// <paramref name="changed"/> runs once the queue resumed.
    /// </summary>
    public static RenderFragment? TaskBoundaryPauseCard(this ConversationRunner runner, Action changed)
    {
        var waiting = runner.QueuedMessages.Count;
        if (runner.IsRunning || !runner.QueuePaused || waiting == 0) return null;
        return builder =>
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "sess-boundary-pause");
            builder.AddAttribute(2, "role", "status");
            builder.AddContent(3, $"Paused between turns: {waiting} queued follow-up{(waiting == 1 ? "" : "s")} wait.");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "sess-btn");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(runner, async () =>
            {
                await runner.ResumeQueueAsync();
                changed();
            }));
            builder.AddContent(8, "Run them");
            builder.CloseElement();
            builder.CloseElement();
        };
    }
}
