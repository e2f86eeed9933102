/*
 * Covers the app library store, the path guards, the procedure store and the app runtime. Creating
 * an app makes its folder under the apps folder and refuses a duplicate name. Adding an existing
 * folder returns the same entry each time, and the library lists entries in the order they were
 * created or added. The procedure store accepts a revision only against the version it expects and
 * gives out one run lease per app at a time. The runtime reads a launch plan from the app's
 * .milevan/launch.json, serves it over HTTP until stopped, and reports a replay on the next start.
 */
using MileVan.Hosting.Projects;
using SydeTor.Agent.Procedures;
using SydeTor.Coding.Projects;

namespace MileVan.Tests.Hosting;

public sealed class AppLibraryTests
{
    [Fact]
    public void Apps_are_created_in_the_default_folder_and_existing_folders_are_added_once()
    {
        using var profile = new TempProfile();
        var defaultFolder = Path.Combine(profile.Paths.RootDirectory, "Apps");
        var store = new CodingAppLibraryStore(profile.Paths, defaultFolder);

        // Create makes a folder named after the app under the given folder, and gives the app the
        // kind ManagedApp.
        var app = store.Create("Todo", "A todo list", defaultFolder);
        Assert.True(Directory.Exists(Path.Combine(defaultFolder, "Todo")));
        Assert.Equal(CodingProjectKind.ManagedApp, app.Kind);
        // A second app with the same name is refused.
        Assert.Throws<InvalidOperationException>(() => store.Create("Todo", "again", defaultFolder));

        var existing = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "site")).FullName;
        var project = store.Add(existing);
        // The trailing separator does not make a second entry: Add returns the project already
        // stored for that folder.
        Assert.Equal(project, store.Add(existing + Path.DirectorySeparatorChar));
        Assert.Equal(CodingProjectKind.Project, project.Kind);

        var library = store.Read();
        Assert.Equal(CodingAppPaths.Normalize(defaultFolder), library.AppsFolder);
        Assert.Equal([app.Id, project.Id], library.Apps.Select(a => a.Id));
        store.Remove(app.Id);
        // After removal, Get throws instead of returning nothing.
        Assert.Throws<InvalidOperationException>(() => store.Get(app.Id));
    }

    [Fact]
    public void Paths_outside_the_app_folder_and_project_names_with_separators_are_refused()
    {
        using var profile = new TempProfile();
        // "../elsewhere" climbs out of the root, so it is refused.
        Assert.Throws<ArgumentException>(() => CodingAppPaths.Within(profile.Paths.RootDirectory, "../elsewhere"));
        Assert.Throws<ArgumentException>(() => ProjectFolders.Create(profile.Paths.RootDirectory, "a/b"));
        // Surrounding spaces are accepted. The next line shows the folder is "Site", because
        // creating it again fails with IOException.
        Assert.True(Directory.Exists(ProjectFolders.Create(profile.Paths.RootDirectory, " Site ")));
        Assert.Throws<IOException>(() => ProjectFolders.Create(profile.Paths.RootDirectory, "Site"));
    }

    [Fact]
    public async Task A_procedure_revision_is_stored_only_against_the_version_it_was_based_on()
    {
        using var profile = new TempProfile();
        var store = new FileAppProcedureStore(profile.Paths);
        var key = new AgentProcedureKey("profile", "agent", "run");

        // Based on version 0 the first revision is stored as version 1. A second revision also
        // based on 0 is now stale, so it is refused and the first is kept.
        Assert.True(await store.CompareExchangeAsync(key, 0, new(key, 1, ["npm start"])));
        Assert.False(await store.CompareExchangeAsync(key, 0, new(key, 1, ["dotnet run"])));
        Assert.Equal(["npm start"], (await store.GetAsync(key))!.Revisions);
        Assert.Single(await store.ListAsync("profile", "agent"));

        var appId = Guid.NewGuid().ToString("N");
        // While a lease is held, a second lease for the same app id throws. After disposal a new
        // lease can be taken.
        using (store.AcquireRunLease(appId))
            Assert.Throws<InvalidOperationException>(() => store.AcquireRunLease(appId));
        store.AcquireRunLease(appId).Dispose();
    }

    [Fact]
    public async Task Run_app_starts_the_launch_plan_until_stopped_and_then_shows_its_saved_launch_steps()
    {
        using var profile = new TempProfile();
        var store = new CodingAppLibraryStore(profile.Paths, Path.Combine(profile.Paths.RootDirectory, "Apps"));
        var app = store.Create("Site", "A page", store.Read().AppsFolder!);
        Directory.CreateDirectory(Path.Combine(app.Root, ".milevan"));
        // The plan starts Python's HTTP server on loopback. {port} appears in both the arguments
        // and the url, and readyWhen is "http".
        File.WriteAllText(Path.Combine(app.Root, ".milevan", "launch.json"),
            """{"command":"python3","arguments":["-m","http.server","{port}","--bind","127.0.0.1"],"readyWhen":"http","url":"http://127.0.0.1:{port}/"}""");
        var procedures = new FileAppProcedureStore(profile.Paths);
        // The runtime takes its run leases from the procedure store, so the lease rule above
        // applies to runs.
        var runtime = new CodingAppRuntime(procedures, profile.Paths.RootDirectory, procedures.AcquireRunLease);

        // An approved plan of "{}" ends in the Failed state.
        await runtime.StartAsync(app, approvedPlan: "{}");
        Assert.Equal(CodingAppRunState.Failed, runtime.Status(app.Id).State);
        await runtime.StartAsync(app);
        var running = runtime.Status(app.Id);
        Assert.Equal((CodingAppRunState.Running, false), (running.State, running.Replayed));
        // The status URL must answer a GET with success, which shows the server is really up.
        using (var http = new HttpClient()) (await http.GetAsync(running.Url)).EnsureSuccessStatusCode();
        await runtime.StopAsync(app.Id);
        Assert.False(runtime.IsBusy(app.Id));

        await runtime.StartAsync(app);
        // A start after a stop reports Replayed, matching the test name: the saved launch steps
        // are shown.
        Assert.True(runtime.Status(app.Id).Replayed);
        await runtime.StopAsync(app.Id);
    }
}
