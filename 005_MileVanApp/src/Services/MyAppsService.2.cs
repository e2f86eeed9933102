/*
 * Ties a library of coding apps to the workspace state and the app runtime. WorkAsync opens the
 * app's folder as the workspace when it is not already open, then resumes or creates a session,
 * optionally sets its model, and sends a request through the session's runner. CreateAsync adds an
 * app to the library, then calls WorkAsync with a creation prompt in a new session. RunAsync
 * checks launch permission from the current mode and rules, then either opens the preview of a
 * running app or starts the runtime, waits while it is starting and opens the preview.
 * EnsureCanSwitch blocks any change of workspace while turns or agents are running.
 */
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using MileVan.Hosting;
using MileVan.Hosting.Projects;

namespace MileVan.App.Services;

public sealed class MyAppsService(
    AppState state,
    CodingAppLibraryStore library,
    CodingAppRuntime runtime)
{
    public CodingAppLibraryStore Library => library;
    public CodingAppRuntime Runtime => runtime;

    // Opening the app's repository resumes its newest conversation unless a
    // new session is asked for.
    public async Task<WorkspaceSessionInfo> WorkAsync(string id, string? request = null, bool newSession = false, CodingModelChoice? selection = null)
    {
        // Refuses while another workspace is still opening.
        if (state.IsOpeningWorkspace) throw new InvalidOperationException("Wait for the current project to finish opening.");
        var app = await Task.Run(() => library.Get(id));
        if (!Directory.Exists(app.Root)) throw new DirectoryNotFoundException("This app folder is missing. Restore it, or add its new location.");
        // This check runs before the workspace is opened, so a turn running in a different
        // repository is not left behind.
        EnsureCanSwitch(app.Root);
        // The workspace is opened only when none is open or the current one is a different folder
        // by CodingAppPaths.Same.
        if (state.RepositoryRoot is null || !CodingAppPaths.Same(state.RepositoryRoot, app.Root))
            if (!await state.OpenWorkspaceAsync(app.Root)) throw new InvalidOperationException(state.LastError ?? "The app workspace could not open.");
        var sessions = await Task.Run(() => state.Sessions.ListAsync(app.Root));
        // Rebuilding and launching the same workspace in two conversations
        // would let them race.
        if (request is not null && sessions.Any(s => state.TryGetRunner(s.Id)?.IsRunning == true))
            throw new InvalidOperationException("This app's chat is still working. Open it or wait for it to finish before starting another build or launch setup.");
        // This resumes the most recently active top-level session. Setting newSession skips it, so
        // the next line creates one.
        var session = newSession ? null : sessions.Where(s => s.ParentSessionId is null).OrderByDescending(s => s.LastActivityUtc).FirstOrDefault();
        session ??= await state.NewSessionAsync();
        if (selection is not null)
        {
            // The lane is resolved from the workspace lanes. The session is read again so that its
            // Selection carries the new model into the send below.
            var lane = selection.Resolve(state.Workspace.Lanes);
            await state.Sessions.SetModelAsync(session.Id, lane.Name, lane.Model);
            session = await state.Sessions.GetAsync(session.Id)
                ?? throw new InvalidOperationException("This chat was removed. Open a new chat to build.");
        }
        var runner = await state.GetRunnerAsync(session.Id)
            ?? throw new InvalidOperationException("The app chat could not open.");
        // A false return from TrySend is reported as the chat already working. The model falls
        // back to the preference default when the session has none.
        if (request is not null && !runner.TrySend(request, session.LaneName, state.Preferences.Current.Mode, state.Preferences.Current.HandOffOnRefusal, session.Selection?.Model ?? state.Preferences.Current.DefaultModel))
            throw new InvalidOperationException("This app's chat is already working. Open it to continue.");
        return session;
    }

    public async Task<WorkspaceSessionInfo> CreateAsync(string name, string description, string folder, CodingModelChoice? selection = null)
    {
        // This checks the folder the new app will occupy, which is derived from its name inside
        // the chosen folder.
        EnsureCanSwitch(CodingAppPaths.Within(folder, CodingAppPaths.FolderName(name)));
        var app = await Task.Run(() => library.Create(name, description, folder));
        // A new session is always used, so the creation prompt never lands in an existing chat.
        return await WorkAsync(app.Id, CodingAppPrompts.Create(app), newSession: true, selection: selection);
    }

    private void EnsureCanSwitch(string root)
    {
        var current = state.RepositoryRoot;
        // With no workspace open, or with the same root, nothing is switched, so the move is
        // allowed.
        if (current is null || CodingAppPaths.Same(current, root)) return;
        if (state.AnyTurnRunning || state.Agents.RunningCount > 0)
            throw new InvalidOperationException("Finish or stop the current chat and its agents before switching to another app. Your project has been kept.");
    }

    public CodingPermissionDecision RunPermission()
    {
        var rules = state.UserSettings.ReadPermissionRules();
        return CodingAppLaunchAuthority.Decide(CodingPermissionPolicy.From(state.Preferences.Current.Mode, rules));
    }

    public async Task RunAsync(string id, string? approvedPlan = null)
    {
        // Re-read the live policy before using a setup.
        var app = await Task.Run(() => library.Get(id));
        // Block always fails. RequiresApproval fails unless an approved plan was passed in.
        var before = await Task.Run(RunPermission);
        if (before.Verdict == CodingPermissionVerdict.Block) throw new InvalidOperationException(before.Reason);
        if (before.Verdict == CodingPermissionVerdict.RequiresApproval && approvedPlan is null)
            throw new InvalidOperationException("Review and allow this app's launch first.");
        var status = runtime.Status(id);
        // An app that is already running with a URL only has its preview opened.
        if (status?.State == CodingAppRunState.Running && status.Url is { } url) { await OpenPreviewAsync(url); return; }
        // A duplicate click while the app is starting does not start it again.
        if (runtime.IsBusy(id)) return;
        // StartAsync is not awaited. The preflight delegate checks the app's recorded root and the
        // permission again, and throws if the folder moved or the permission tightened since the
        // check above.
        _ = runtime.StartAsync(app, approvedPlan: approvedPlan, preflight: _ =>
        {
            if (!CodingAppPaths.Same(library.Get(id).Root, app.Root)) throw new InvalidOperationException("This app's folder changed. Open its current project before running it.");
            var decision = RunPermission();
            if (decision.Verdict == CodingPermissionVerdict.Block || (decision.Verdict == CodingPermissionVerdict.RequiresApproval && approvedPlan is null))
                throw new InvalidOperationException("Launch permissions changed. Review the current settings before running this app.");
            return Task.CompletedTask;
        });
        while (runtime.Status(id).State == CodingAppRunState.Starting) await Task.Delay(100);
        status = runtime.Status(id);
        // The preview opens only if the app reached Running with a URL. Any other final state
        // returns without opening anything.
        if (status?.State == CodingAppRunState.Running && status.Url is { } ready_url) await OpenPreviewAsync(ready_url);
    }

    // Only a loopback http(s) preview may be opened from here.
    public static async Task OpenPreviewAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Only a local app preview can open here.");
        if (!await DesktopPlatform.OpenUriAsync(uri)) throw new InvalidOperationException("The app is running, but its preview could not open. Open its local address in your browser.");
    }

    public async Task RemoveAsync(string id)
    {
        // The app is stopped before its library entry is removed.
        await runtime.StopAsync(id);
        await Task.Run(() => library.Remove(id));
    }
}
