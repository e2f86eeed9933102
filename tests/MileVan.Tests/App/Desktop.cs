using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App;
using MileVan.App.Components.Pages;
using MileVan.App.Services;

namespace MileVan.Tests.App;

/// <summary>The app composed as its start composes it, on the stand-in, fresh profile and scratch repository of a
/// <see cref="Cli.Cli"/>, with a bUnit context to render its pages on its services.</summary>
internal sealed class Desktop : IAsyncDisposable
{
    private Cli.Cli _cli = null!;

    public ServiceProvider Services { get; private set; } = null!;
    /// <summary>The app's state, composed on first use (as the app's first screen composes it).</summary>
    public AppState App => Services.GetRequiredService<AppState>();
    public BunitContext Context { get; } = new();
    public string Repository => _cli.Repo;
    public string Home => _cli.Paths.RootDirectory;
    public List<string> Requests => _cli.Requests;

    /// <summary>Composes the app on the stand-in's <paramref name="models"/>; with <paramref name="open"/>, opens the scratch
    /// repository as its project.</summary>
    public static async Task<Desktop> StartAsync(bool open = true, params string[] models)
    {
        var desktop = new Desktop { _cli = await Cli.Cli.StartAsync(models) };
        desktop.Services = DesktopHost.CreateNativeServices(new DesktopHostOptions { EnableEditorBridge = false });
        desktop.Context.JSInterop.Mode = JSRuntimeMode.Loose;
        desktop.Context.Services.AddFallbackServiceProvider(desktop.Services);
        if (open) await desktop.OpenAsync();
        return desktop;
    }

    /// <summary>Opens the scratch repository as the app's project.</summary>
    public async Task OpenAsync() => Assert.True(await App.OpenWorkspaceAsync(Repository), App.LastError);

    /// <summary>Sets the environment variable <paramref name="name"/> until this is disposed, which restores it.</summary>
    public void Set(string name, string? value) => _cli.Set(name, value);

    public void Navigate(string uri) => Context.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);

    /// <summary>A new chat's screen, once its composer is drawn.</summary>
    public async Task<IRenderedComponent<Session>> OpenChatAsync()
    {
        var session = await App.NewSessionAsync();
        var page = Context.Render<Session>(parameters => parameters.Add(p => p.SessionId, session.Id));
        page.WaitForElement("textarea.chat-composer__input", TimeSpan.FromSeconds(30));
        return page;
    }

    /// <summary>Types <paramref name="text"/> in the chat screen's composer and sends it.</summary>
    public static void Send(IRenderedComponent<Session> page, string text)
    {
        page.Find("textarea.chat-composer__input").Input(text);
        page.Find("button.chat-composer__send").Click();
    }

    /// <summary>Sends a message from a new chat's screen and waits for the model's reply there; returns the chat's id.</summary>
    public async Task<string> SendAsync(string message)
    {
        var page = await OpenChatAsync();
        Send(page, message);
        page.WaitForAssertion(() => Assert.Contains("You said: " + message, page.Find(".chat-scroll").TextContent), TimeSpan.FromSeconds(60));
        // The turn ends: the composer offers Send again, not Stop.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".chat-composer__send--stop")), TimeSpan.FromSeconds(30));
        return page.Instance.SessionId;
    }

    public async ValueTask DisposeAsync()
    {
        await Context.DisposeAsync();
        await Services.DisposeAsync();
        await _cli.DisposeAsync();
    }
}
