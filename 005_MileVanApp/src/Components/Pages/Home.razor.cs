/*
 * Workspace landing page that keeps two cached lists: existing recent repositories and the
 * sessions under the current session-list root. LoadAsync fills them when the page initializes and
 * again each time AppState raises Changed. It reads the session store off the renderer thread,
 * swaps both lists in and re-renders. A three-state gate folds overlapping refreshes into one
 * follow-up pass. Rendering chooses between a start section (open or create a project, recent
 * repositories) and, once a workspace exists, recent sessions plus model routes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;

namespace MileVan.App.Components.Pages;

[Route("/workspace")]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Replaced whole by LoadAsync and never changed in place. They start empty, so a render that
    /// runs before the first load completes shows no recent repositories and the "No sessions yet"
    /// state.
    /// </summary>
    private List<string> _recent = new();
    private List<MileVan.Hosting.WorkspaceSessionInfo> _sessions = new();

    // Single-flight refresh. A LoadAsync call that arrives while another is running doesn't start its own scan of
    // the session store; it marks the running one to re-load once more. While a turn is running,
    // the OWNER polls again after a short delay so idle observers still get status/title updates.
    //   0 = idle, 1 = running, 2 = invalidated (a CHANGED fired mid-run) — re-load once to cover it.
    private int _loading;

    /// <summary>
    /// Falls back in order: the saved preference, then the workspace's configured default lane,
    /// then the first lane's name; null when all are absent or no workspace is open. For example,
    /// with no preference, DefaultLane "fast" and lanes "Fast" and "deep", the result is "fast".
    /// </summary>
    private string? DefaultLaneName => State.Preferences.Current.DefaultLane ?? State.Workspace?.LaneOptions.DefaultLane
                                       ?? State.Workspace?.Lanes.FirstOrDefault()?.Name;

    [Inject] private AppState State { get; set; } = default!;
    [Inject] private RepositoryOpener Opener { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Subscribing before the first load means a Changed raised while that load runs marks the gate
    /// invalidated instead of being missed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        await LoadAsync();
    }

    /// <summary>
    /// The task from InvokeAsync is discarded; LoadAsync's own catch logs refresh failures.
    /// </summary>
    private void OnChanged()
    {
        // Marshal onto the renderer's thread (Blazor forbids StateHasChanged elsewhere — "Invalid Dispatcher access").
        _ = InvokeAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // Only the call that moves the gate from 0 to 1 owns the refresh; every other caller
        // returns without touching the store.
        if (Interlocked.CompareExchange(ref _loading, 1, 0) != 0)
        {
            // Already loading — request one follow-up pass so a mid-run CHANGED isn't dropped. The owning loop
            // re-checks and exits once nothing else requested another pass.
            Interlocked.Exchange(ref _loading, 2);
            return;
        }

        try
        {
            // Trace: the gate is 0, and call A sets it to 1 and loads; call B sees 1, writes 2 and
            // returns. When A's pass ends, the CompareExchange finds 2, leaves it, and the loop
            // repeats. The next pass finds 1, swaps in 0 and exits.
            do
            {
                // Reset to 1 at the top of each pass, so any number of requests during this pass
                // collapse into a single 2 and earn exactly one more pass.
                Interlocked.Exchange(ref _loading, 1);
                // Snapshot on the renderer thread, then read the session store off it (recent repositories + the
                // opened repo's sessions) so the reads don't block the renderer/UI while a turn is streaming events.
                var root = State.SessionListRoot;
                var (recent, sessions) = await Task.Run(async () =>
                {
                    // Repositories whose folder no longer exists on disk are dropped here, so the
                    // recent list holds only paths that existed at load time.
                    var r = (await State.Sessions.ObserveRecentRepositoriesAsync()).Where(Directory.Exists).ToList();
                    var s = (await State.Sessions.ObserveListAsync(root)).ToList();
                    return (r, s);
                });
                // Both lists are assigned only after both reads have succeeded; if either read
                // throws, the lists from the previous load stay on screen.
                _recent = recent;
                _sessions = sessions;
                StateHasChanged(); // we're on the renderer thread (set through LoadAsync's continuation)
                // While any turn is running, the gate stays held for 300 ms. Changed events fired
                // in that window fold into the one follow-up pass instead of each starting a new
                // scan.
                if (State.AnyTurnRunning)
                    await Task.Delay(300);
            } while (Interlocked.CompareExchange(ref _loading, 0, 1) == 2);
        }
        catch (Exception ex)
        {
            // A refresh that fails shouldn't wedge the gate — release it so the next CHANGED can retry.
            DesktopHost.LogToFile($"Home refresh failed: {ex.Message}");
            // Writing 0 also clears a pending 2, so a request that arrived during the failed pass
            // waits for the next Changed.
            Interlocked.Exchange(ref _loading, 0);
        }
    }

    private Task OpenAsync() => Opener.PickAndOpenAsync();

    private Task OpenRecentAsync(string path) => Opener.OpenAsync(path);

    /// <summary>
    /// With a project open, this only navigates to the new-task page and creates nothing. Without
    /// one, it creates the session first and navigates once its id is known.
    /// </summary>
    private async Task NewSessionAsync()
    {
        if (State.HasProject)
        {
            Nav.NavigateTo("/new-task");
            return;
        }

        // No project: a chat with no repository (still agentic when one is enabled).
        var info = await State.NewSessionAsync();
        Nav.NavigateTo(AppNavigation.SessionUrl(info.Id));
    }

    /// <summary>
    /// Without this, AppState's event would keep a reference to the page and go on triggering
    /// LoadAsync after the page is gone.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;

    /// <summary>
    /// Sequence numbers are fixed per source position and increase through this method and its two
    /// helpers; Blazor's diff depends on them staying constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Lanverel Code")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sc-page");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "sc-topbar");
        builder.AddMarkupContent(8,
            "<div><h1 class=\"sc-topbar__title\">Lanverel Code</h1>\n            <p class=\"sc-topbar__copy\">\n                Start a chat, create a project, or open a folder to work on.\n            </p></div>");
        // The New chat action is left out entirely while a workspace is opening.
        if (!State.IsOpeningWorkspace)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sc-topbar__actions");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "sc-btn sc-btn--primary");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSessionAsync));
            builder.AddContent(15, "New chat");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sc-workspace-ask");
        builder.OpenComponent<AskBar>(19);
        builder.AddComponentParameter(20, "Placeholder", "Ask anything, or describe a setting to change…");
        builder.CloseComponent();
        builder.CloseElement();

        // A null Workspace selects the start section; otherwise the workspace section runs. That
        // section can rely on Workspace being non-null.
        if (State.Workspace is null)
            BuildStartSection(builder);
        else
            BuildWorkspaceSection(builder);

        builder.CloseElement();
    }

    private void BuildStartSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "sc-card");
        builder.AddMarkupContent(23, "<h2 class=\"sc-card__title\">Start here</h2>\n            ");
        builder.AddMarkupContent(24,
            "<p class=\"sc-card__copy\">Chat without choosing a project, or pick a folder for your code. Your chats are saved.</p>\n            ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "sc-row");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        // The spinner sits inside the Open project button only while a workspace is being opened.
        if (State.IsOpeningWorkspace)
            builder.AddMarkupContent(31, "<span class=\"sc-spinner\"></span>");
        builder.AddMarkupContent(32, "                    Open project…\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                ");
        builder.AddMarkupContent(34, "<a class=\"sc-btn\" href=\"/new-project\">New project…</a>");
        builder.CloseElement();
        builder.CloseElement();

        // The recent-repositories card is omitted rather than drawn empty.
        if (_recent.Count == 0)
            return;

        builder.OpenElement(35, "section");
        builder.AddAttribute(36, "class", "sc-card");
        builder.AddMarkupContent(37, "<h2 class=\"sc-card__title\">Recent repositories</h2>\n                ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "sc-list");
        // Every row reuses the same sequence numbers, so when the list changes Blazor matches rows
        // by position.
        foreach (var path in _recent)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "sc-list__row");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "sc-grow");
            builder.OpenElement(44, "div");
            builder.OpenElement(45, "strong");
            builder.AddContent(46, AppNavigation.FolderName(path));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                                ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "sc-muted sc-mono");
            builder.AddContent(50, path);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                            ");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "type", "button");
            builder.AddAttribute(54, "class", "sc-btn sc-btn--sm");
            // Each foreach iteration has its own path variable, so each Open button captures and
            // opens its own repository.
            builder.AddAttribute(55, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OpenRecentAsync(path))));
            builder.AddContent(56, "Open");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildWorkspaceSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(57, "section");
        builder.AddAttribute(58, "class", "sc-card");
        builder.AddMarkupContent(59,
            "<div class=\"sc-row sc-row--between\"><h2 class=\"sc-card__title\">Recent sessions</h2>\n                <a href=\"/history\" title=\"Search every session across your repositories, or summarize recent work\">Search history</a></div>\n            ");
        builder.OpenElement(60, "p");
        builder.AddAttribute(61, "class", "sc-card__copy");
        // Names the open project when there is one; otherwise the section lists chats that have no
        // project.
        builder.AddContent(62, State.HasProject
            ? "Pick up where you left off in " + State.ProjectName(State.RepositoryRoot) + "."
            : "Your chats without a project.");
        builder.CloseElement();

        // An empty list shows a prompt with its own New chat button, which works the same way as
        // the one in the header.
        if (_sessions.Count == 0)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "sc-empty");
            builder.AddMarkupContent(65, "<div class=\"sc-empty__title\">No sessions yet</div>\n                    ");
            builder.AddMarkupContent(66, "<div>Start a session and describe what you want changed.</div>\n                    ");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "sc-btn sc-btn--primary");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSessionAsync));
            builder.AddContent(71, "New chat");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "sc-list");
            // At most six sessions are listed, in the order the session store returned them;
            // "Search history" links to the full set.
            foreach (var session in _sessions.Take(6))
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "sc-list__row");
                builder.OpenElement(76, "a");
                builder.AddAttribute(77, "class", "sc-grow");
                builder.AddAttribute(78, "href", AppNavigation.SessionUrl(session.Id));
                builder.AddContent(79, session.Title);
                builder.CloseElement();
                // TryGetRunner yields null for a session with no runner, which counts as not
                // running, so no spinner is drawn.
                if (State.TryGetRunner(session.Id)?.IsRunning ?? false)
                    builder.AddMarkupContent(80, "<span class=\"sc-spinner\"></span>");
                // The lane chip is drawn only for sessions that record a non-empty lane name.
                if (!string.IsNullOrEmpty(session.LaneName))
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "sc-chip");
                    builder.AddContent(83, session.LaneName);
                    builder.CloseElement();
                }
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "sc-muted");
                builder.AddContent(86, AppNavigation.RelativeTime(session.LastActivityUtc));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(87, "section");
        builder.AddAttribute(88, "class", "sc-card");
        builder.AddMarkupContent(89,
            "<div class=\"sc-row sc-row--between\"><h2 class=\"sc-card__title\">Model routes</h2>\n                <a href=\"/settings?open=fallback\">Edit</a></div>\n            ");
        builder.AddMarkupContent(90,
            "<p class=\"sc-card__copy\">New chats start on the default. If a provider fails or declines, the next route can take over.</p>\n            ");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "sc-list");
        // Safe to dereference here because BuildRenderTree only calls this method when Workspace
        // is non-null.
        foreach (var lane in State.Workspace!.Lanes)
        {
            // The match ignores case, so a preference of "fast" marks a lane named "Fast" as
            // default. When DefaultLaneName is null, no lane with a name gets the chip.
            var isDefault = string.Equals(lane.Name, DefaultLaneName, StringComparison.OrdinalIgnoreCase);
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "sc-list__row");
            builder.OpenElement(95, "strong");
            builder.AddContent(96, lane.Name);
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n                        ");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "sc-muted sc-mono sc-grow");
            builder.AddContent(100, lane.Route);
            builder.CloseElement();
            if (isDefault)
                builder.AddMarkupContent(101, "<span class=\"sc-chip sc-chip--accent\">default</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
