/*
 * Runs the app library from the desktop: it opens an app's folder as the workspace, starts or
 * resumes its chat, creates apps, launches them and removes them. CreateAsync ends in WorkAsync,
 * which opens a workspace only when the app root differs from the current one. EnsureCanSwitch
 * blocks a change of root while any turn or agent runs. RunAsync checks launch permission before
 * calling the runtime and again inside the callback the runtime receives, then opens only a
 * loopback preview.
 */
using MileVan.Hosting;
using MileVan.Hosting.Projects;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;

namespace MileVan.App.Services;

public sealed class MyAppsService
{
    private AppState State { get; }
    public CodingAppLibraryStore Library { get; }
    public CodingAppRuntime Runtime { get; }

    public MyAppsService(AppState state, CodingAppLibraryStore library, CodingAppRuntime runtime)
    {
        State = state;
        Library = library;
        Runtime = runtime;
    }

    /// <summary>
    /// Returns the session that carries the work. With a request, it refuses while any session for
    /// the app root has a running runner, and otherwise sends the request as a turn. Without a
    /// request it only opens or reuses the chat.
    /// </summary>
    public async Task<WorkspaceSessionInfo> WorkAsync(string id, string? request = null, bool newSession = false, CodingModelChoice? selection = null)
    {
        if (State.IsOpeningWorkspace)
        {
            throw new InvalidOperationException("Wait for the current project to finish opening.");
        }
        var app = await Task.Run(() => Library.Get(id));
        if (!Directory.Exists(app.Root))
        {
            throw new DirectoryNotFoundException("This app folder is missing. Restore it, or add its new location.");
        }
        // Checked before any open, so a refused switch leaves the current workspace as it was.
        EnsureCanSwitch(app.Root);

        // Roots are compared with CodingAppPaths.Same, and a matching root reuses the open
        // workspace and its sessions.
        if (State.RepositoryRoot is null || !CodingAppPaths.Same(State.RepositoryRoot, app.Root))
        {
            if (!await State.OpenWorkspaceAsync(app.Root))
            {
                throw new InvalidOperationException(State.LastError ?? "The app workspace could not open.");
            }
        }

        var sessions = await Task.Run(() => State.Sessions.ListAsync(app.Root));
        if (request is not null && sessions.Any(s => State.TryGetRunner(s.Id)?.IsRunning == true))
        {
            throw new InvalidOperationException("This app's chat is still working. Open it or wait for it to finish before starting another build or launch setup.");
        }

        // Unless a new session is asked for, the most recent top-level one is the working context.
        // The selection applies to the exact chat that starts work.
        var session = newSession ? null : sessions.Where(s => s.ParentSessionId is null).OrderByDescending(s => s.LastActivityUtc).FirstOrDefault();
        // Reached when newSession is true or the app has no top-level session yet, so CreateAsync
        // always gets a fresh chat.
        session ??= await State.NewSessionAsync();
        if (selection is not null)
        {
            // The lane is stored on the session, then the session is read again so that the
            // LaneName and Selection passed to TrySend reflect it. A null read means the chat was
            // removed in between.
            var lane = selection.Resolve(State.Workspace.Lanes);
            await State.Sessions.SetModelAsync(session.Id, lane.Name, lane.Model);
            session = await State.Sessions.GetAsync(session.Id) ?? throw new InvalidOperationException("This chat was removed. Open a new chat to build.");
        }
        var runner = await State.GetRunnerAsync(session.Id) ?? throw new InvalidOperationException("The app chat could not open.");
        if (request is not null)
        {
            // TrySend refuses while a reply is in flight, so a click that raced another start
            // cannot stack a second turn.
            var preferences = State.Preferences.Current;
            if (!runner.TrySend(request, session.LaneName, preferences.Mode, preferences.HandOffOnRefusal, session.Selection?.Model ?? preferences.DefaultModel))
            {
                throw new InvalidOperationException("This app's chat is already working. Open it to continue.");
            }
        }
        return session;
    }

    public async Task<WorkspaceSessionInfo> CreateAsync(string name, string description, string folder, CodingModelChoice? selection = null)
    {
        // The root is derived from folder and name, so the switch check runs before Library.Create
        // writes anything.
        var root = CodingAppPaths.Within(folder, CodingAppPaths.FolderName(name));
        EnsureCanSwitch(root);
        var app = await Task.Run(() => Library.Create(name, description, folder));
        return await WorkAsync(app.Id, CodingAppPrompts.Create(app), newSession: true, selection: selection);
    }

    /// <summary>
    /// Any switch is allowed when no workspace is open or the root is the same one. Otherwise no
    /// chat turn and no agent may be running.
    /// </summary>
    private void EnsureCanSwitch(string root)
    {
        var current = State.RepositoryRoot;
        if (current is null || CodingAppPaths.Same(current, root))
        {
            return;
        }
        if (State.AnyTurnRunning || State.Agents.RunningCount > 0)
        {
            throw new InvalidOperationException("Finish or stop the current chat and its agents before switching to another app. Your project has been kept.");
        }
    }

    public CodingPermissionDecision RunPermission()
    {
        return RunPermission(State);
    }

    /// <summary>
    /// Static so a holder of only an AppState gets the same decision, made from the current mode
    /// plus the user's permission rules.
    /// </summary>
    internal static CodingPermissionDecision RunPermission(AppState state)
    {
        var rules = state.UserSettings.ReadPermissionRules();
        return CodingAppLaunchAuthority.Decide(CodingPermissionPolicy.From(state.Preferences.Current.Mode, rules));
    }

    public async Task RunAsync(string id, string? approvedPlan = null)
    {
        var app = await Task.Run(() => Library.Get(id));
        // Denied throws with the policy's reason, and RequiresApproval throws unless a plan was
        // approved. Any other verdict proceeds.
        var decision = await Task.Run(RunPermission);
        if (decision.Verdict == CodingPermissionVerdict.Denied)
        {
            throw new InvalidOperationException(decision.Reason);
        }
        if (decision.Verdict == CodingPermissionVerdict.RequiresApproval && approvedPlan is null)
        {
            throw new InvalidOperationException("Review and allow this app's launch first.");
        }
        var current = Runtime.Status(id);
        // An app already running with a URL just reopens its preview, and a busy one is left
        // alone, so repeated clicks start nothing new.
        if (current is { State: CodingAppRunState.Running, Url: not null })
        {
            await OpenPreviewAsync(current.Url);
            return;
        }
        if (Runtime.IsBusy(id))
        {
            return;
        }
        // The runtime owns the launch; permissions are checked again right before it starts,
        // and only a validated loopback preview opens afterwards.
        Func<CancellationToken, Task> permission = _ =>
        {
            // Runs inside the runtime before launch: the app must still resolve to the same root,
            // and the verdict is recomputed so that changed settings stop the start.
            if (!CodingAppPaths.Same(Library.Get(id).Root, app.Root))
            {
                throw new InvalidOperationException("This app's folder changed. Open its current project before running it.");
            }
            var latest = RunPermission();
            if (latest.Verdict == CodingPermissionVerdict.Denied ||
                (latest.Verdict == CodingPermissionVerdict.RequiresApproval && approvedPlan is null))
            {
                throw new InvalidOperationException("Launch permissions changed. Review the current settings before running this app.");
            }
            return Task.CompletedTask;
        };
        Runtime.StartAsync(app, approvedPlan: approvedPlan, permission: permission);
        // Polls every 100 ms until the runtime leaves Starting. Any result other than Running with
        // a URL opens no preview.
        while (Runtime.Status(id).State == CodingAppRunState.Starting)
        {
            await Task.Delay(100);
        }
        current = Runtime.Status(id);
        if (current is { State: CodingAppRunState.Running, Url: not null })
        {
            await OpenPreviewAsync(current.Url);
        }
    }

    public static async Task OpenPreviewAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("Only a local app preview can open here.");
        }
        if (!await DesktopPlatform.OpenUriAsync(uri))
        {
            throw new InvalidOperationException("The app is running, but its preview could not open. Open its local address in your browser.");
        }
    }

    public async Task RemoveAsync(string id)
    {
        await Runtime.StopAsync(id);
        await Task.Run(() => Library.Remove(id));
    }
}
