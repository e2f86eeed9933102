using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using MileVan.App;
using MileVan.App.Components;
using MileVan.App.Components.Pages;
using MileVan.App.Services;
using MileVan.Tests.Cli;
using MileVan.Tests.Coding;
using Ollama.Stub;

namespace MileVan.Tests.App;

/// <summary>The desktop app's pages rendered on the services its start composes, with a local model stand-in.</summary>
[Collection(nameof(MilevanStartTests))]
public sealed class PagesTests
{
    /// <summary>The chat screen on a repository: a message typed and sent in its composer gets the model's reply in its transcript.</summary>
    [Fact]
    public async Task A_message_sent_from_the_chat_screen_gets_its_reply_in_the_transcript()
    {
        await using var model = StubServer.Build(new Uri("http://127.0.0.1:0"), ["stub-model"]);
        await model.StartAsync();
        var home = Directory.CreateTempSubdirectory("milevan-home-").FullName;
        var repo = Directory.CreateTempSubdirectory("milevan-repo-").FullName;
        TaskWorktreesTests.Git(repo, "init", "-q", "-b", "main");
        TaskWorktreesTests.Git(repo, "-c", "user.email=t@example.invalid", "-c", "user.name=t", "commit", "-q", "--allow-empty", "-m", "first");
        Environment.SetEnvironmentVariable("MILEVAN_HOME", home);
        Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", model.Urls.Single());
        try
        {
            await using var services = DesktopHost.CreateNativeServices(new DesktopHostOptions { EnableEditorBridge = false });
            var app = services.GetRequiredService<AppState>();
            Assert.True(await app.OpenWorkspaceAsync(repo), app.LastError);
            var session = await app.NewSessionAsync();
            await using var context = new BunitContext();
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            context.Services.AddFallbackServiceProvider(services);

            var page = context.Render<Session>(parameters => parameters.Add(p => p.SessionId, session.Id));
            page.WaitForElement("textarea.chat-composer__input", TimeSpan.FromSeconds(30)).Input("hello from the screen");
            page.Find("button.chat-composer__send").Click();

            page.WaitForAssertion(() => Assert.Contains("You said: hello from the screen", page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
            // The turn ends: the composer offers Send again, not Stop.
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".chat-composer__send--stop")), TimeSpan.FromSeconds(30));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MILEVAN_HOME", null);
            Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", null);
        }
    }

    /// <summary>
    /// The Settings page, reached through the app's router and layout on the app's services: an attachment limit saved
    /// through it is shown again when the page opens anew.
    /// </summary>
    [Fact]
    public async Task A_setting_saved_on_the_settings_page_is_read_back_when_it_opens_again()
    {
        Environment.SetEnvironmentVariable("MILEVAN_HOME", Directory.CreateTempSubdirectory("milevan-home-").FullName);
        try
        {
            await using var services = DesktopHost.CreateNativeServices(new DesktopHostOptions { EnableEditorBridge = false });
            await using var context = new BunitContext();
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            context.Services.AddFallbackServiceProvider(services);

            context.Services.GetRequiredService<NavigationManager>().NavigateTo("/settings");
            var page = context.Render<Routes>();
            Open(page);
            page.WaitForElement("#sc-count-limit", TimeSpan.FromSeconds(30)).Change(7);
            page.FindAll("button").Single(b => b.TextContent == "Save attachment settings").Click();
            page.WaitForElement(".sc-notice--info", TimeSpan.FromSeconds(30));
            Assert.Empty(page.FindAll(".sc-notice--error"));

            var reopened = context.Render<Routes>();
            Open(reopened);
            reopened.WaitForAssertion(() => Assert.Equal("7", reopened.Find("#sc-count-limit").GetAttribute("value")), TimeSpan.FromSeconds(30));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MILEVAN_HOME", null);
        }

        // The Attachments tile opens its dialog, which draws the section's fields.
        static void Open(IRenderedComponent<Routes> page) => page.WaitForElements(".sc-settings-tile", TimeSpan.FromSeconds(30))
            .Single(tile => tile.QuerySelector(".sc-settings-tile__heading")?.TextContent == "Attachments").Click();
    }
}
