using AppKit;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Components;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Tests.Cli;
using MileVan.Tests.Coding;

namespace MileVan.Tests.App;

/// <summary>
/// Jobs of the desktop app run from its pages, rendered on the services its start composes, with a scratch repository
/// open and the local model stand-in as the model.
/// </summary>
[Collection(nameof(MilevanStartTests))]
public sealed class DesktopJobsTests
{
    /// <summary>A runtime setting saved on the Settings page applies (the open project reopens), and a new chat still gets its reply.</summary>
    [Fact]
    public async Task A_runtime_setting_applies_and_a_new_chat_still_gets_its_reply()
    {
        await using var desktop = await Desktop.StartAsync();
        desktop.Navigate("/settings");
        var page = desktop.Context.Render<Routes>();
        page.WaitForElements(".sc-settings-tile", TimeSpan.FromSeconds(30))
            .Single(tile => tile.QuerySelector(".sc-settings-tile__heading")?.TextContent == "Attachments").Click();
        page.WaitForElement("#sc-count-limit", TimeSpan.FromSeconds(30)).Change(7);
        page.FindAll("button").Single(b => b.TextContent == "Save attachment settings").Click();
        page.WaitForElement(".sc-notice--info", TimeSpan.FromSeconds(30));

        page.WaitForAssertion(() => Assert.False(desktop.App.RuntimeSettingsReloadPending, desktop.App.RuntimeSettingsReloadMessage), TimeSpan.FromSeconds(60));
        Assert.DoesNotContain("could not apply", desktop.App.RuntimeSettingsReloadMessage);
        await desktop.SendAsync("hello after the settings");
    }

    /// <summary>Actions' "Build action" reaches the model the chats use: the stand-in's answer (which restates the request) is read, not "could not be reached".</summary>
    [Fact]
    public async Task Build_action_asks_the_chats_model()
    {
        await using var desktop = await Desktop.StartAsync();
        desktop.Navigate("/actions");
        var page = desktop.Context.Render<Routes>();
        page.WaitForElement(".sc-actions-prompt input", TimeSpan.FromSeconds(30)).Input("Create a global action that runs git status");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Build action").Click();

        page.WaitForAssertion(() => Assert.Contains("The model's answer was not a usable action",
            page.Find(".sc-actions-prompt .sc-notice").TextContent), TimeSpan.FromSeconds(60));
    }

    /// <summary>A chat's turn is recorded: /history lists the chat with its one turn, and a search over responses finds the reply.</summary>
    [Fact]
    public async Task A_chat_turn_shows_in_history_with_its_reply()
    {
        await using var desktop = await Desktop.StartAsync();
        var session = await desktop.SendAsync("hello for the history");

        desktop.Navigate("/history");
        var page = desktop.Context.Render<Routes>();
        page.WaitForAssertion(() => Assert.Contains("1 turn", page.Find(".sc-history__meta").TextContent), TimeSpan.FromSeconds(30));
        var turns = await new MileVan.Hosting.FileConversationStore(desktop.App.Paths).LoadTurnsAsync(session);
        Assert.Equal("You said: hello for the history", Assert.Single(turns).AssistantText);
    }

    /// <summary>My Apps: an app's Files list its project folder itself.</summary>
    [Fact]
    public async Task An_apps_project_folder_lists_its_files()
    {
        await using var desktop = await Desktop.StartAsync();
        File.WriteAllText(Path.Combine(desktop.Repository, "notes.txt"), "hello");
        var app = desktop.Services.GetRequiredService<MyAppsService>().Library.Add(desktop.Repository);
        desktop.Navigate("/apps/" + app.Id);
        var page = desktop.Context.Render<Routes>();
        var folder = page.WaitForElement(".sc-apps__files button", TimeSpan.FromSeconds(30));
        Assert.Equal("Project folder", folder.TextContent);
        folder.Click();

        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".sc-apps__file"), b => b.TextContent == "notes.txt"), TimeSpan.FromSeconds(30));
        Assert.Empty(page.FindAll(".sc-notice--error"));
    }

    /// <summary>Actions' "Pin left" pins an action to the sidebar, which then lists it under Pinned actions.</summary>
    [Fact]
    public async Task An_action_pinned_left_shows_in_the_sidebar()
    {
        await using var desktop = await Desktop.StartAsync();
        desktop.Navigate("/actions");
        var page = desktop.Context.Render<Routes>();
        page.WaitForElement("button[title='Toggle pin in left sidebar']", TimeSpan.FromSeconds(30)).Click();

        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".sc-sidebar__action-btn .sc-sidebar__title"),
            title => title.TextContent == "Build, run & test"), TimeSpan.FromSeconds(30));
    }

    /// <summary>Open… answers with the folder that the open panel stand-in is given, and the app opens it as its project.</summary>
    [Fact]
    public async Task Open_opens_the_folder_chosen_in_the_open_panel()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        var folder = Directory.CreateTempSubdirectory("milevan-open-").FullName;
        TaskWorktreesTests.Git(folder, "init", "-q", "-b", "main");
        desktop.Set("APPLE_STUB_OPEN_PANEL", folder);
        var picker = desktop.Context.Render<RepositoryPicker>();
        // The panel runs on the app's main thread: here, the renderer's.
        await picker.InvokeAsync(() =>
        {
            NSApplication.Init();
            picker.FindAll("button").Single(b => b.TextContent == "Open…").Click();
        });

        picker.WaitForAssertion(() => Assert.Equal(Path.GetFileName(folder), picker.Find(".sc-repo__name").TextContent), TimeSpan.FromSeconds(60));
        Assert.Equal(folder, desktop.App.RepositoryRoot);
    }

    /// <summary>/compare on two models with a judge picked in its dialog: the panel runs and the toast shows the judge's verdict;
    /// a second /compare in the chat opens the dialog again.</summary>
    [Fact]
    public async Task Compare_with_a_judge_shows_the_verdict()
    {
        await using var desktop = await Desktop.StartAsync(true, "stub-model", "other-model");
        desktop.Navigate("/session/" + (await desktop.App.NewSessionAsync()).Id);
        var page = desktop.Context.Render<Routes>();
        page.WaitForElement("textarea.chat-composer__input", TimeSpan.FromSeconds(30));
        Desktop.Send(page.FindComponent<MileVan.App.Components.Pages.Session>(), "/compare which fruit is best?");
        // The dialog, always drawn, is open once it holds the prompt, and still once its lanes' model lists are read.
        page.WaitForAssertion(() => Assert.Equal("which fruit is best?", page.Find("#compare-prompt").GetAttribute("value")), TimeSpan.FromSeconds(30));
        page.WaitForAssertion(() => Assert.StartsWith("Search to add any of", page.Find(".compare-dialog__hint").TextContent), TimeSpan.FromSeconds(30));
        var judge = page.FindAll("#compare-judge option")
            .First(option => option.TextContent == "stub-model:latest · ollama-stub-model-latest").GetAttribute("value");
        page.Find("#compare-judge").Change(judge);
        page.FindAll("button").Single(b => b.TextContent == "Compare 2 models").Click();

        page.WaitForAssertion(() => Assert.Contains("The models disagreed; the judge ollama-stub-model-latest picked ollama-", page.Find(".sc-toast__text").TextContent), TimeSpan.FromSeconds(60));

        // A second /compare in the same chat opens the dialog with its own prompt and compares it.
        Desktop.Send(page.FindComponent<MileVan.App.Components.Pages.Session>(), "/compare name a colour");
        page.WaitForAssertion(() => Assert.Equal("name a colour", page.Find("#compare-prompt").GetAttribute("value")), TimeSpan.FromSeconds(30));
        page.FindAll("button").Single(b => b.TextContent == "Compare 2 models").Click();
        page.WaitForAssertion(() => Assert.Contains(desktop.Requests, r => r.Contains("name a colour")), TimeSpan.FromSeconds(60));
    }

    /// <summary>/versus in the form the command list gives (<c>&lt;lane&gt; vs &lt;lane&gt;: &lt;prompt&gt;</c>): both sides answer.</summary>
    [Fact]
    public async Task Versus_in_the_command_lists_form_gets_both_answers()
    {
        await using var desktop = await Desktop.StartAsync(true, "stub-model", "other-model");
        var page = await desktop.OpenChatAsync();
        Desktop.Send(page, "/versus ollama-stub-model-latest vs ollama-other-model-latest: which fruit is best?");

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".sess-split__pane")
            .Count(pane => pane.TextContent.Contains("You said: which fruit is best?"))), TimeSpan.FromSeconds(60));
    }
}
