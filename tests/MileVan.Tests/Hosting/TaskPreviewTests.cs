/*
 * Runs the task preview service end to end against a real process. A helper writes a launch file
 * that starts a Python HTTP server on a placeholder port, creates a task for that folder, and has
 * the service review it into a plan. It returns the service with a fake browser. The first test
 * checks three things: a reviewed plan opens one run and reuses it, the plan is refused once the
 * launch file no longer matches, and stopping ends the process. The second test checks the
 * hand-off of control between the app and a person, and that only input on a fresh observation
 * inside the viewport reaches the browser.
 */
using System.Diagnostics;
using MileVan.Hosting;
using MileVan.Hosting.Projects;
using SydeTor.Abstractions.Computer;
using SydeTor.Coding.Projects;

namespace MileVan.Tests.Hosting;

public sealed class TaskPreviewTests
{
    /// <summary>Chromium is not on the test machines: this page reads the app over HTTP and records the input it gets.</summary>
    private sealed class Browser : ITaskPreviewBrowser, ITaskPreviewInputBrowser
    {
        /// <summary>
        /// Records the type of each action that reaches the browser, so the input test can show
        /// that refused clicks never got this far.
        /// </summary>
        public List<string> Sent { get; } = [];

        /// <summary>
        /// Fetches the page and fails on a non-success status, so opening a preview succeeds only
        /// when the launched server actually answers at the given address.
        /// </summary>
        public async Task<string> OpenAsync(Uri url, CancellationToken ct)
        {
            using var http = new HttpClient();
            (await http.GetAsync(url, ct)).EnsureSuccessStatusCode();
            return url.ToString();
        }

        public Task CheckAsync(TaskPreviewRun run, CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Throws because no test here asks for a frame, so any path that tries to capture one
        /// fails loudly.
        /// </summary>
        public Task<TaskPreviewFrame> CaptureAsync(TaskPreviewRun run, TaskPreviewViewport viewport, TaskPreviewPoint? point, TaskPreviewFrame? previous, CancellationToken ct) => throw new NotSupportedException();
        public Task CheckObservationAsync(TaskPreviewFrame frame, CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        /// <summary>
        /// Reports a 1280 by 800 screen with a new observation id on each call; the input test's
        /// edge clicks are measured against that width.
        /// </summary>
        public Task<ComputerObservation> ObserveInputAsync(TaskPreviewRun run, TaskPreviewViewport viewport, Func<CancellationToken, Task> check, CancellationToken ct)
            => Task.FromResult(new ComputerObservation("s", "p", Guid.NewGuid().ToString("N"), run.Origin, DateTimeOffset.UtcNow, 1280, 800, 1));

        /// <summary>
        /// Calls the beforeAction hook ahead of recording each action, then reports success with
        /// the batch's action count.
        /// </summary>
        public Task<ComputerActionResult> ActInputAsync(TaskPreviewRun run, ComputerActionBatch batch, Func<CancellationToken, Task> check, Action<ComputerAction> beforeAction, CancellationToken ct)
        {
            foreach (var action in batch.Actions) { beforeAction(action); Sent.Add(action.Type); }
            return Task.FromResult(new ComputerActionResult(true, batch.Actions.Count, null));
        }
    }

    private static async Task<(TaskPreviewService Preview, Browser Browser, TaskPreviewPlan Plan, string Repo)> OpenAsync(TempProfile profile)
    {
        // Creates repo/.milevan and takes its parent, so the launch file is written straight into
        // the folder the task will point at.
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo", ".milevan")).Parent!.FullName;
        // The bind arguments keep the server on loopback; the first test later removes them to
        // change the file after review.
        File.WriteAllText(Path.Combine(repo, ".milevan", "launch.json"),
            """{"command":"python3","arguments":["-m","http.server","{port}","--bind","127.0.0.1"],"readyWhen":"http","url":"http://127.0.0.1:{port}/"}""");
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        var task = await catalog.CreateAsync(repo);
        var store = new FileAppProcedureStore(profile.Paths);
        var runtime = new CodingAppRuntime(store, profile.Paths.RootDirectory, store.AcquireRunLease);
        var browser = new Browser();
        // The browser factory returns this one instance, so the test can read its Sent list after
        // the service has used it.
        var preview = new TaskPreviewService(catalog, profile.Paths, () => true, runtime.LaunchPreviewAsync, () => browser);
        // The plan comes from reviewing the launch file as it is now, and later edits to that file
        // are what make the plan out of date.
        return (preview, browser, await preview.ReviewAsync(task.Id, repo, default), repo);
    }

    [Fact]
    public async Task A_preview_runs_the_reviewed_launch_plan_until_it_is_stopped()
    {
        using var profile = new TempProfile();
        var (preview, _, plan, repo) = await OpenAsync(profile);
        await using var _ = preview;

        var run = await preview.OpenAsync(plan, _ => Task.CompletedTask, default);
        Assert.StartsWith("http://127.0.0.1:", run.Origin);
        Assert.Equal(run, await preview.CurrentAsync(plan.Binding, default));
        // Opening the same plan again returns the run already going instead of starting another
        // server.
        Assert.Equal(run, await preview.OpenAsync(plan, _ => Task.CompletedTask, default));

        // Dropping the bind arguments changes the launch file after review, so the reviewed plan
        // no longer matches and opening must be refused.
        File.WriteAllText(Path.Combine(repo, ".milevan", "launch.json"),
            """{"command":"python3","arguments":["-m","http.server","{port}"],"readyWhen":"http","url":"http://127.0.0.1:{port}/"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => preview.OpenAsync(plan, _ => Task.CompletedTask, default));

        await preview.StopAsync(run, default);
        Assert.Null(await preview.CurrentAsync(plan.Binding, default));
        // The process may already be gone from the list, or still listed but exited; either counts
        // as stopped.
        Assert.True(!Process.GetProcesses().Any(p => p.Id == run.ProcessId) || Process.GetProcessById(run.ProcessId).HasExited);
    }

    [Fact]
    public async Task Person_input_needs_control_a_fresh_observation_and_a_point_inside_it()
    {
        using var profile = new TempProfile();
        var (preview, browser, plan, _) = await OpenAsync(profile);
        await using var _ = preview;
        var run = await preview.OpenAsync(plan, _ => Task.CompletedTask, default);
        // Y stays at 10, inside the 800-pixel height, so only X decides whether a click lands
        // within the observed screen.
        ComputerAction[] Click(double x) => [new ComputerAction("click") { X = x, Y = 10 }];

        var agent = await preview.StateAsync(run, default);
        Assert.Equal(TaskPreviewOwner.App, agent.Owner);
        // While the app owns the preview, a person cannot observe it for input.
        await Assert.ThrowsAsync<InvalidOperationException>(() => preview.ObserveHumanAsync(run, agent.Epoch, TaskPreviewViewport.Desktop, default));

        // Taking control raises the epoch by one, so any later call that carries the old epoch is
        // out of date.
        var human = await preview.TakeAsync(run, agent.Epoch, default);
        Assert.Equal((TaskPreviewOwner.Human, agent.Epoch + 1), (human.Owner, human.Epoch));
        var seen = await preview.ObserveHumanAsync(run, human.Epoch, TaskPreviewViewport.Desktop, default);
        // With a 1280-pixel-wide observation, x = 1280 lies past the last pixel and no action is
        // sent, while 1279.9 is inside and succeeds.
        Assert.True((await preview.ActHumanAsync(run, human.Epoch, seen.ObservationId, Click(1280), default)).NoPhysicalAction);
        Assert.True((await preview.ActHumanAsync(run, human.Epoch, seen.ObservationId, Click(1279.9), default)).Succeeded);
        // The observation is used up by the input it drove.
        Assert.False((await preview.ActHumanAsync(run, human.Epoch, seen.ObservationId, Click(5), default)).Succeeded);

        // A fresh observation is taken first, so the next refusal can only come from returning
        // control and not from a used observation.
        seen = await preview.ObserveHumanAsync(run, human.Epoch, TaskPreviewViewport.Desktop, default);
        await preview.ReturnAsync(run, human.Epoch, default);
        Assert.False((await preview.ActHumanAsync(run, human.Epoch, seen.ObservationId, Click(5), default)).Succeeded);
        // Exactly one click reached the browser: the out-of-range click, the reused observation
        // and the click after return were all stopped before it.
        Assert.Equal(["click"], browser.Sent);
    }
}
