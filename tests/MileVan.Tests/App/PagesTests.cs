using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MileVan.App.Components;
using MileVan.App.Components.Chat;
using MileVan.App.Components.Pages;
using MileVan.App.Components.Shared;
using MileVan.Tests.Cli;
using MileVan.Tests.Coding;
using SydeTor.Agent.AppControl;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.App;

/// <summary>The desktop app's pages rendered on the services its start composes, with a local model stand-in.</summary>
[Collection(nameof(MilevanStartTests))]
public sealed class PagesTests
{
    /// <summary>The chat screen on a repository: a message typed and sent in its composer gets the model's reply in its transcript.</summary>
    [Fact]
    public async Task A_message_sent_from_the_chat_screen_gets_its_reply_in_the_transcript()
    {
        await using var desktop = await Desktop.StartAsync();
        // SendAsync waits for the reply in the transcript, then for the turn's end (the composer offers Send again, not Stop).
        await desktop.SendAsync("hello from the screen");
    }

    /// <summary>With browser and computer control on and no browser that can open, a chat opens and answers; its
    /// computer.observe call reports why the browser did not open.</summary>
    [Fact]
    public async Task A_chat_answers_with_computer_control_on_and_no_browser()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        desktop.Set("PLAYWRIGHT_BROWSERS_PATH", Directory.CreateTempSubdirectory("no-browsers-").FullName);
        File.WriteAllText(Path.Combine(desktop.Home, "settings.json"), """{"Coding":{"Computer":{"Enabled":true}}}""");
        await desktop.OpenAsync();
        var page = await desktop.OpenChatAsync();
        Desktop.Send(page, "computer_observe {}");
        page.WaitForAssertion(() => Assert.Contains("The tool returned: \"Executable doesn't exist", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
    }

    /// <summary>With computer control on the personal profile's running Chromium, a chat's computer.observe sees it, and sees
    /// it again once that browser quit and started anew on another DevToolsActivePort.</summary>
    [Fact]
    public async Task Computer_control_connects_again_after_the_personal_profiles_browser_restarted()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        var profile = Directory.CreateTempSubdirectory("chrome-profile-").FullName;
        File.WriteAllText(Path.Combine(desktop.Home, "settings.json"), System.Text.Json.JsonSerializer.Serialize(new
            { Coding = new { Computer = new { Enabled = true, UsePersonalChrome = true, PersonalChromeUserDataDirectory = profile } } }));
        await desktop.OpenAsync();
        var page = await desktop.OpenChatAsync();
        System.Diagnostics.Process Chromium()
        {
            File.Delete(Path.Combine(profile, "DevToolsActivePort"));
            var started = System.Diagnostics.Process.Start("chromium", ["--headless", "--no-sandbox", "--remote-debugging-port=0", "--user-data-dir=" + profile]);
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(profile, "DevToolsActivePort")), TimeSpan.FromSeconds(30));
            return started;
        }
        var chromium = Chromium();
        try
        {
            Desktop.Send(page, "computer_observe {}");
            page.WaitForAssertion(() => Assert.Contains("\"sessionId\"", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".chat-composer__send--stop")), TimeSpan.FromSeconds(30));
            chromium.Kill(true);
            chromium.WaitForExit();
            chromium = Chromium();
            Desktop.Send(page, "computer_observe {}");
            page.WaitForAssertion(() => Assert.Equal(2, page.Find(".chat-scroll").TextContent.Split("\"sessionId\"").Length - 1), TimeSpan.FromSeconds(60));
        }
        finally { chromium.Kill(true); }
    }

    /// <summary>computer.act on the personal profile's running Chromium checks a whole batch before it runs any of it: a
    /// batch whose second move lies outside the screenshot moves nothing.</summary>
    [Fact]
    public async Task A_computer_act_batch_with_an_action_outside_the_screenshot_runs_none_of_it()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        var profile = Directory.CreateTempSubdirectory("chrome-profile-").FullName;
        File.WriteAllText(Path.Combine(desktop.Home, "settings.json"), System.Text.Json.JsonSerializer.Serialize(new
            { Coding = new { Computer = new { Enabled = true, UsePersonalChrome = true, PersonalChromeUserDataDirectory = profile } } }));
        await desktop.OpenAsync();
        var page = await desktop.OpenChatAsync();
        using var chromium = System.Diagnostics.Process.Start("chromium", ["--headless", "--no-sandbox", "--remote-debugging-port=0", "--user-data-dir=" + profile]);
        try
        {
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(profile, "DevToolsActivePort")), TimeSpan.FromSeconds(30));
            Desktop.Send(page, "computer_observe {}");
            page.WaitForAssertion(() => Assert.Contains("\"observationId\"", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".chat-composer__send--stop")), TimeSpan.FromSeconds(30));
            string Id(string name) => System.Text.RegularExpressions.Regex.Match(page.Find(".chat-scroll").TextContent, $"\"{name}\":\"([0-9a-f]+)\"").Groups[1].Value;
            Desktop.Send(page, $$"""computer_act {"sessionId":"{{Id("sessionId")}}","surfaceId":"{{Id("surfaceId")}}","observationId":"{{Id("observationId")}}","actions":[{"type":"move","x":1,"y":1},{"type":"move","x":100000,"y":1}]}""");
            page.WaitForAssertion(() => Assert.Contains("\"completedActions\":0,\"error\":\"invalid-action\"", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
        }
        finally { chromium.Kill(true); }
    }

    /// <summary>
    /// The Settings page, reached through the app's router and layout on the app's services: an attachment limit saved
    /// through it is shown again when the page opens anew.
    /// </summary>
    [Fact]
    public async Task A_setting_saved_on_the_settings_page_is_read_back_when_it_opens_again()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        desktop.Navigate("/settings");
        var page = desktop.Context.Render<Routes>();
        Open(page);
        page.WaitForElement("#sc-count-limit", TimeSpan.FromSeconds(30)).Change(7);
        page.FindAll("button").Single(b => b.TextContent == "Save attachment settings").Click();
        page.WaitForElement(".sc-notice--info", TimeSpan.FromSeconds(30));
        Assert.Empty(page.FindAll(".sc-notice--error"));

        var reopened = desktop.Context.Render<Routes>();
        Open(reopened);
        reopened.WaitForAssertion(() => Assert.Equal("7", reopened.Find("#sc-count-limit").GetAttribute("value")), TimeSpan.FromSeconds(30));

        // The Attachments tile opens its dialog, which draws the section's fields.
        static void Open(IRenderedComponent<Routes> page) => page.WaitForElements(".sc-settings-tile", TimeSpan.FromSeconds(30))
            .Single(tile => tile.QuerySelector(".sc-settings-tile__heading")?.TextContent == "Attachments").Click();
    }

    /// <summary>
    /// The changes panel opened from the chat screen's header lists the repository's changed and untracked files, and
    /// its review stages a file in the repository.
    /// </summary>
    [Fact]
    public async Task The_changes_panel_lists_the_working_tree_and_stages_a_file()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var page = screen.Page;
        await page.InvokeAsync(() => page.FindAll(".sess-header__actions button").First(b => b.TextContent.Contains("Changes")).Click());

        page.WaitForAssertion(() => Assert.Equal(["M hello.txt", "?? notes/todo.txt"],
            page.FindAll(".chat-changes__file").Select(f => String.Join(" ", f.TextContent.Split('\n', StringSplitOptions.TrimEntries)))), TimeSpan.FromSeconds(30));
        await page.InvokeAsync(() => page.FindAll(".chat-changes__file").First().Click());
        page.WaitForAssertion(() => Assert.DoesNotContain("Reading the reviewed revision", page.Find("section[aria-label=Unstaged]").ParentElement!.TextContent), TimeSpan.FromSeconds(30));
        await page.InvokeAsync(() => page.FindAll("section[aria-label=Unstaged] button").Single(b => b.TextContent == "Stage file").Click());

        page.WaitForAssertion(() => Assert.Equal("M  hello.txt", TaskWorktreesTests.Git(screen.Repo, "status", "--porcelain", "hello.txt")), TimeSpan.FromSeconds(30));
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("section[aria-label=Staged] button").Where(b => b.TextContent == "Unstage file")), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The chat screen hands its pieces its own session id: the budget control reads this chat's budget, and a file
    /// attached in the composer is kept under this chat's id.
    /// </summary>
    [Fact]
    public async Task The_chat_screens_pieces_work_on_its_own_session()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var budget = screen.Page.FindComponent<TaskModelBudgetControl>();
        budget.WaitForAssertion(() => Assert.Contains("No cap.", budget.Markup), TimeSpan.FromSeconds(30));

        screen.Page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("a note", "note.txt"));
        var folder = Path.Combine(screen.Home, "sessions", "attachments", screen.SessionId);
        screen.Page.WaitForAssertion(() => Assert.Equal("a note", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories)))), TimeSpan.FromSeconds(30));
    }

    /// <summary>A budget ledger that no longer parses when the cap is saved shows the control's error instead of failing the click.</summary>
    [Fact]
    public async Task Saving_a_cap_on_an_unreadable_budget_ledger_shows_the_error()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var budget = screen.Page.FindComponent<TaskModelBudgetControl>();
        budget.WaitForAssertion(() => Assert.Contains("No cap.", budget.Markup), TimeSpan.FromSeconds(30));
        var ledger = Path.Combine(screen.Home, "sessions", "budgets", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(screen.SessionId))) + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(ledger)!);
        File.WriteAllText(ledger, "{");
        budget.Find("input[inputmode=decimal]").Change("5");
        budget.FindAll("button").Single(b => b.TextContent == "Save cap").Click();
        budget.WaitForAssertion(() => Assert.StartsWith("Could not change the budget.", budget.Find("[role=alert]").TextContent), TimeSpan.FromSeconds(30));
    }

    /// <summary>A shell command whose start ends while the task's strip is not current (the page swapped its session record)
    /// leaves Run usable once the strip is current again.</summary>
    [Fact]
    public async Task The_command_strip_runs_again_after_a_start_that_ended_while_it_was_not_current()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var control = screen.Page.FindComponent<BackgroundShellStrip>().Instance.Control!;
        var (current, changes) = (true, 0);
        // The started run's change arrives before its start returns.
        control.Changed += _ => { if (Interlocked.Increment(ref changes) == 1) current = false; };
        var strip = screen.Context.Render<BackgroundShellStrip>(parameters => parameters
            .Add(p => p.SessionId, screen.SessionId).Add(p => p.Control, control).Add(p => p.IsCurrent, () => current));
        await strip.InvokeAsync(strip.Instance.ToggleCommandFromHost);
        strip.Find("input[aria-label=Command]").Input("echo one");
        strip.WaitForAssertion(() => Assert.False(strip.Find("button.sess-btn--primary").HasAttribute("disabled")), TimeSpan.FromSeconds(30));
        strip.Find("button.sess-btn--primary").Click();
        strip.WaitForAssertion(() => Assert.False(current), TimeSpan.FromSeconds(30));

        current = true;
        strip.Find("input[aria-label=Command]").Input("echo two");
        strip.WaitForAssertion(() => Assert.False(strip.Find("button.sess-btn--primary").HasAttribute("disabled")), TimeSpan.FromSeconds(30));
    }

    /// <summary>The composer's send reaches the slash commands of the page's full handler: /greeting answers, /actions opens its page.</summary>
    [Fact]
    public async Task The_composer_runs_greeting_and_actions()
    {
        await using var screen = await ChatScreen.OpenAsync();
        screen.Send("/greeting");
        screen.Page.WaitForAssertion(() => Assert.Contains("Hello! Tell me what you'd like to work on", screen.Page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(30));
        screen.Send("/actions");
        screen.Page.WaitForAssertion(() => Assert.EndsWith("/actions", screen.Context.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(30));
    }

    /// <summary>/plan turns plan first on and says so.</summary>
    [Fact]
    public async Task Plan_says_what_it_turned_on()
    {
        await using var screen = await ChatScreen.OpenAsync();
        screen.Send("/plan");
        screen.Page.WaitForAssertion(() => Assert.Contains("Plan first is on", screen.Page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(30));
        Assert.Equal("true", screen.Page.FindAll("button").Single(b => b.TextContent == "Plan first").GetAttribute("aria-pressed"));
    }

    /// <summary>The header offers the task terminal; a new terminal shows its shell's output and runs what is typed into it.</summary>
    [Fact]
    public async Task The_terminal_shows_the_shells_output_and_takes_input()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var display = screen.Context.JSInterop.SetupModule("./js/task-terminal.js").SetupModule("create", _ => true);
        display.Setup<bool>("write", _ => true).SetResult(true);
        display.Setup<bool>("setInput", _ => true).SetResult(true);
        var page = screen.Page;
        page.WaitForAssertion(() => page.FindAll("button.sess-menu__item").Single(b => b.TextContent == "Terminal").Click(), TimeSpan.FromSeconds(30));
        page.WaitForAssertion(() => Assert.False(page.Find(".sess-terminal button.sess-btn--primary").HasAttribute("disabled")), TimeSpan.FromSeconds(30));
        page.Find(".sess-terminal button.sess-btn--primary").Click();

        page.WaitForAssertion(() => Assert.Single(display.Invocations["setInput"], call => call.Arguments[1] is true), TimeSpan.FromSeconds(30));
        var key = (string)display.Invocations["setInput"].Last().Arguments[0]!;
        var panel = page.FindComponent<TaskTerminalPanel>().Instance;
        Assert.True(await page.InvokeAsync(() => panel.WriteTerminal(key, Encoding.UTF8.GetBytes("echo typed-$((6*7)) in $PWD\r"))));

        page.WaitForAssertion(() => Assert.Contains("typed-42 in " + screen.Repo, String.Concat(display.Invocations["write"]
            .Select(call => Encoding.UTF8.GetString((byte[])call.Arguments[1]!)))), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The built-in action pinned to the end of results ("Build, run &amp; test", after commits or pushes) shows as a
    /// button in the chat screen's footer once a turn has ended with changes in the working tree.
    /// </summary>
    [Fact]
    public async Task An_action_pinned_to_the_end_of_results_shows_in_the_footer()
    {
        await using var screen = await ChatScreen.OpenAsync();
        var page = screen.Page;
        screen.Send("hello for the footer");
        page.WaitForAssertion(() => Assert.Contains("You said: hello for the footer", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
        await page.InvokeAsync(() => page.FindAll(".sess-header__actions button").First(b => b.TextContent.Contains("Changes")).Click());

        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".sess-footer button"), b => b.TextContent == "Build, run & test"), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// A goal whose turn arms a suspend-when-idle email wait (goal_email.watch on the Lanverel stand-in) is parked after that
    /// turn with no further model calls, shown as waiting (/goal status, the goal's progress page), and the app's email
    /// watcher runs it again once the stand-in's mailbox holds the matching message.
    /// </summary>
    [Fact]
    public async Task A_goal_waiting_for_an_email_is_parked_until_the_email_watcher_sees_it()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        var mail = Directory.CreateTempSubdirectory("mailbox-").FullName;
        await using var lanverel = Lanverel.Stub.StubServer.Build(new Uri("http://127.0.0.1:0"), new Lanverel.Stub.Mailbox(mail, "work"));
        await lanverel.StartAsync();
        File.WriteAllText(Path.Combine(desktop.Home, "mcp-servers.json"), $$$$"""{"mcpServers":{"lanverel":{"type":"http","url":"{{{{lanverel.Urls.Single()}}}}/mcp"}}}""");
        await desktop.OpenAsync();
        var page = await desktop.OpenChatAsync();
        var (account, since) = (Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(-1));
        Desktop.Send(page, $$"""/goal goal_email_watch {"key":"w1","accountId":"{{account}}","sender":"beta@example.com","sinceUtc":"{{since:O}}","deadlineUtc":"{{since.AddDays(1):O}}","pendingStep":"Enter the code"}""");
        var goals = desktop.App.Goals;
        SydeTor.Agent.Continual.ContinualObjectiveSnapshot? goal = null;
        page.WaitForAssertion(() => Assert.Equal(SydeTor.Agent.Continual.ContinualObjectiveStatus.WaitingForDependency,
            (goal = goals.GetLatestForConversationAsync("lanverel-code", page.Instance.SessionId).Result)?.Status), TimeSpan.FromSeconds(60));
        // The one turn: the tool call, then the answer quoting its result.
        Assert.Equal(2, desktop.Requests.Count);
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".chat-composer__send--stop")), TimeSpan.FromSeconds(30));
        Desktop.Send(page, "/goal status");
        page.WaitForAssertion(() => Assert.Contains("Waiting for email", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(30));
        var progress = desktop.Context.Render<GoalProgress>(parameters => parameters.Add(p => p.GoalId, goal!.Id));
        progress.WaitForAssertion(() => Assert.Contains("Waiting on something outside", progress.Markup), TimeSpan.FromSeconds(30));
        Assert.Equal(2, desktop.Requests.Count);

        File.WriteAllText(Path.Combine(mail, "m1.json"), $$"""{"accountId":"{{account}}","messageId":"m1","sender":"beta@example.com","receivedAtUtc":"{{DateTimeOffset.UtcNow:O}}"}""");
        page.WaitForAssertion(() => Assert.True(desktop.Requests.Count > 2), TimeSpan.FromSeconds(60));
    }

    /// <summary>With the profile's goal inbox published by another live process, the Goals page shows why the inbox could not
    /// start, and the app's services still dispose.</summary>
    [Fact]
    public async Task The_goals_page_shows_why_the_goal_inbox_could_not_start()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        var (inbox, discovery) = ("code-" + CodingGoalTransferPolicy.ProfileDigest(desktop.Home)[..32], new LoopbackDiscoveryDirectory(GoalMailboxDiscovery.Directory));
        // PID 1 is a live process other than this one.
        discovery.Publish(new AppControlEndpoint(inbox, "other", "http://127.0.0.1:1/", "token", 1, desktop.Home, null, DateTimeOffset.UtcNow));
        SpinWait.SpinUntil(() => desktop.App.GoalMailboxConnectionError is not null, TimeSpan.FromSeconds(30));
        var page = desktop.Context.Render<GoalsInbox>();
        Assert.Equal("Another process already owns this Code goal inbox.", page.Find("[role=alert]").TextContent);
        discovery.Withdraw(inbox, 1);
        // Disposing the desktop (await using) then disposes the app's services past the failed start.
    }

    /// <summary>A chat of another repository offers to open it; when that repository cannot be opened, the card says why.</summary>
    [Fact]
    public async Task The_chat_of_a_repository_that_cannot_open_says_why()
    {
        await using var desktop = await Desktop.StartAsync();
        var session = await desktop.App.NewSessionAsync();
        var other = Directory.CreateTempSubdirectory("milevan-other-").FullName;
        TaskWorktreesTests.Git(other, "init", "-q", "-b", "main");
        Assert.True(await desktop.App.OpenWorkspaceAsync(other), desktop.App.LastError);
        Directory.Move(desktop.Repository, desktop.Repository + "-gone");
        var page = desktop.Context.Render<Session>(parameters => parameters.Add(p => p.SessionId, session.Id));
        // The card's button opens the chat's repository, which is gone.
        page.WaitForElement(".sess-card button.sess-btn--primary", TimeSpan.FromSeconds(30)).Click();
        page.WaitForAssertion(() => Assert.StartsWith("Repository path does not exist", page.Find(".sess-card .sess-error").TextContent), TimeSpan.FromSeconds(30));
    }

    /// <summary>A chat whose review is pinned to a model its lane lists but is not configured with keeps that pin when
    /// Opinions &amp; review opens (the lane's models load as the dialog opens).</summary>
    [Fact]
    public async Task Opinions_and_review_keeps_a_pinned_reviewer_among_the_lanes_loaded_models()
    {
        await using var desktop = await Desktop.StartAsync(true, "stub-model", "other-model");
        var session = await desktop.App.NewSessionAsync();
        // Each of the stand-in's models has its own lane; a lane's loaded models are all of the stand-in's.
        var (lane, model) = (desktop.App.Workspace!.Lanes[0], desktop.App.Workspace.Lanes[1].Model);
        await desktop.App.Sessions.SetAssistanceAsync(session.Id, new() { ReviewBeforeFinishing = true, RecommendReviewer = false,
            Reviewer = new(lane.Name + "|" + model, lane.Provider, model, lane.Name) }, 0);
        var page = desktop.Context.Render<Session>(parameters => parameters.Add(p => p.SessionId, session.Id));
        page.WaitForElement("button.chat-assistance__open", TimeSpan.FromSeconds(30)).Click();
        page.WaitForAssertion(() => Assert.DoesNotContain("Loading more models", page.Find("dialog.chat-assistance").TextContent), TimeSpan.FromSeconds(30));
        Assert.Equal(lane.Name + "|" + model, page.Find("select[aria-label='Review agent']").GetAttribute("value"));
        Assert.Empty(page.FindAll(".chat-assistance__error"));
    }

    /// <summary>
    /// The route picker's provider, changed and changed back, is saved each time and shows what the task starts with; a
    /// change refused because the task's route moved elsewhere leaves the picker as it was.
    /// </summary>
    [Fact]
    public async Task The_route_picker_shows_the_provider_and_model_the_task_starts_with()
    {
        await using var desktop = await Desktop.StartAsync(open: false);
        foreach (var (i, model) in new[] { (0, "stub-model"), (1, "other-model") })
        {
            desktop.Set($"MILEVAN_CodingLanes__Lanes__{i}__Name", model);
            desktop.Set($"MILEVAN_CodingLanes__Lanes__{i}__Provider", "Ollama");
            desktop.Set($"MILEVAN_CodingLanes__Lanes__{i}__Model", model);
        }
        await desktop.OpenAsync();
        var page = await desktop.OpenChatAsync();
        var id = page.Instance.SessionId;
        // The picker's provider (once the change is done with), its model, and the task's stored provider.
        (string?, string?, string?) Shown() => (page.Find("#session-lane:not([disabled])").GetAttribute("value"),
            page.Find("input[aria-label=Model]").GetAttribute("value"), desktop.App.Sessions.GetAsync(id).Result!.LaneName);
        foreach (var lane in new[] { "other-model", "stub-model" })
        {
            await page.InvokeAsync(() => page.Find("#session-lane").Change(lane));
            page.WaitForAssertion(() => Assert.Equal((lane, lane, lane), Shown()), TimeSpan.FromSeconds(30));
        }

        await desktop.App.Sessions.SetModelAsync(id, "stub-model", "stub-model");
        await page.InvokeAsync(() => page.Find("#session-lane").Change("other-model"));
        page.WaitForAssertion(() => Assert.Contains("The task's starting route changed", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(30));
        Assert.Equal(("stub-model", "stub-model", "stub-model"), Shown());
    }

    /// <summary>
    /// The chat screen of a new chat on the desktop's scratch repository (hello.txt changed, notes/todo.txt untracked).
    /// </summary>
    private sealed class ChatScreen : IAsyncDisposable
    {
        private Desktop _desktop = null!;
        public string Repo => _desktop.Repository;
        public string Home => _desktop.Home;
        public string SessionId { get; private set; } = null!;
        public BunitContext Context => _desktop.Context;
        public IRenderedComponent<Session> Page { get; private set; } = null!;

        public static async Task<ChatScreen> OpenAsync()
        {
            var screen = new ChatScreen { _desktop = await Desktop.StartAsync(open: false) };
            File.WriteAllText(Path.Combine(screen.Repo, "hello.txt"), "hello, changed\n");
            Directory.CreateDirectory(Path.Combine(screen.Repo, "notes"));
            File.WriteAllText(Path.Combine(screen.Repo, "notes", "todo.txt"), "todo\n");
            await screen._desktop.OpenAsync();
            screen.Page = await screen._desktop.OpenChatAsync();
            screen.SessionId = screen.Page.Instance.SessionId;
            return screen;
        }

        /// <summary>Types <paramref name="text"/> in the composer and sends it.</summary>
        public void Send(string text) => Desktop.Send(Page, text);

        public ValueTask DisposeAsync() => _desktop.DisposeAsync();
    }
}
