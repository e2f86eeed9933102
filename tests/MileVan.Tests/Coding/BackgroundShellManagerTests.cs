/*
 * Runs BackgroundShellManager, built through dependency injection with an ownership object rooted
 * at a temporary folder, against real shell processes. One test goes through
 * MileVanActionBackgroundStarter for a named action shell, its replacement, stop and removal.
 * Another runs task commands, searches their output and checks the rules for stopping and
 * forgetting. The last opens a terminal, writes keystrokes and reads its output from a byte
 * cursor. The processes finish on their own time, so the tests poll with Until, and the folder is
 * deleted after each test.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MileVan.Hosting.Actions;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Tests.Coding;

public sealed class BackgroundShellManagerTests : IDisposable
{
    /// <summary>
    /// One temporary folder per test instance serves as both the ownership root and the working
    /// directory of every shell.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("shells-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Polls every 50 ms for at most 200 tries, about ten seconds, then asserts, so a timeout fails
    /// the test instead of passing silently.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Each test gets a fresh provider; the 10-second StopTimeout is the option the shell library
    /// uses when stopping a shell such as sleep 30.
    /// </summary>
    private ServiceProvider Services() => new ServiceCollection()
        .AddSingleton(new BackgroundShellOwnership(_root))
        .AddSydeTorBackgroundShell(o => o.StopTimeout = TimeSpan.FromSeconds(10))
        .BuildServiceProvider();

    [Fact]
    public async Task An_action_shell_is_started_listed_read_and_stopped()
    {
        using var services = Services();
        var manager = services.GetRequiredService<BackgroundShellManager>();
        var changes = new List<BackgroundShellChange>();
        manager.Changed += change => { lock (changes) changes.Add(change); };
        // The starter takes a factory that returns the manager, not the manager itself.
        var starter = new MileVanActionBackgroundStarter(() => manager);

        var started = await starter.StartAsync("run-1", "server", "echo ready && sleep 30", _root, replaceExisting: false);

        // Shells are looked up by run id together with shell id, so the same shell id under run-2
        // is not running.
        Assert.True(starter.IsRunning("run-1", started.ShellId));
        Assert.False(starter.IsRunning("run-2", started.ShellId));
        Assert.Equal(1, manager.RunningCount);
        await Until(() => manager.Peek("run-1", started.ShellId, 100).Contains("ready"));
        var ownership = services.GetRequiredService<BackgroundShellOwnership>();
        // While a shell of run-1 is alive the ownership check answers false; it turns true once
        // the last one has stopped.
        Assert.False(await ownership.PreviousWorkersStoppedAsync("run-1", NullLogger.Instance, default));

        // A second start under the same name replaces the first.
        var second = await starter.StartAsync("run-1", "server", "sleep 30", _root, replaceExisting: true);
        // With replaceExisting true, the earlier shell is stopped but stays listed with Stopped
        // status.
        var first = manager.List("run-1").Single(s => s.Id == started.ShellId);
        Assert.Equal(BackgroundShellStatus.Stopped, first.Status);
        Assert.True(await starter.StopAsync("run-1", second.ShellId));

        Assert.Equal(0, manager.RunningCount);
        Assert.True(await ownership.PreviousWorkersStoppedAsync("run-1", NullLogger.Instance, default));
        // Forget drops the stopped shell from the list and raises a Removed change, which the
        // handler gathered under its lock.
        Assert.True(manager.Forget("run-1", started.ShellId));
        Assert.DoesNotContain(manager.List("run-1"), s => s.Id == started.ShellId);
        lock (changes)
            Assert.Contains(changes, c => c.ShellId == started.ShellId && c.Kind == BackgroundShellChangeKind.Removed);
    }

    [Fact]
    public async Task A_task_command_output_is_searched_and_a_running_one_cannot_be_removed()
    {
        using var services = Services();
        var manager = services.GetRequiredService<BackgroundShellManager>();
        // The command prints alpha, beta, alpha and exits; the callback passed in completes at
        // once.
        var info = await manager.StartUserAsync("task", "echo alpha; echo beta; echo alpha", _root, _ => Task.CompletedTask);
        await Until(() => manager.ListForTask("task").Single().Status == BackgroundShellStatus.Exited);
        Assert.Equal(0, manager.ListForTask("task").Single().ExitCode);

        // Searching for ALPHA matches both alpha lines, so the match ignores case.
        var found = await manager.InspectForTaskAsync("task", info.Id, "ALPHA", default);
        Assert.Equal(2, found.MatchCount);
        Assert.StartsWith("alpha", found.Output);
        // A different task cannot stop this task's shell.
        Assert.Throws<InvalidOperationException>(() => manager.StopForTask("other-task", info.Id));

        // When the callback throws, the start fails with that exception's message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartUserAsync(
            "task", "echo no", _root, _ => throw new InvalidOperationException("moved")));
        Assert.Equal("moved", refused.Message);
        var running = await manager.StartUserAsync("task", "sleep 30", _root, _ => Task.CompletedTask);
        // A running shell cannot be forgotten; after StopAll for the task, it can.
        Assert.Throws<InvalidOperationException>(() => manager.ForgetForTask("task", running.Id));
        manager.StopAll("task");
        Assert.True(manager.ForgetForTask("task", running.Id));
    }

    [Fact]
    public async Task A_terminal_takes_input_and_its_output_is_read_from_a_cursor()
    {
        using var services = Services();
        var manager = services.GetRequiredService<BackgroundShellManager>();
        // The binding names the task and an owner generation; a read under any other generation is
        // refused.
        var binding = new TaskCommandBinding("task", Guid.NewGuid(), _root, DateTime.UtcNow, _root, null, null, "id");
        // The terminal is 80 columns by 24 rows; the last argument calls the resume action it is
        // given straight away.
        var terminal = await manager.StartTerminalAsync(binding, 80, 24, _ => Task.CompletedTask, resume => resume());

        // The carriage return submits the line as Enter would, and the shell evaluates 6*7 to
        // print 42.
        await manager.WriteTerminalAsync(binding, terminal.Id, "echo $((6*7))\r"u8.ToArray(), default);
        await Until(() => System.Text.Encoding.UTF8.GetString(manager.ReadTerminal(binding, terminal.Id, 0).Bytes).Contains("42"));
        // Reading from offset 0 returns all output so far, and Next is the cursor past it, so a
        // read from Next returns no bytes.
        var all = manager.ReadTerminal(binding, terminal.Id, 0);
        Assert.Empty(manager.ReadTerminal(binding, terminal.Id, all.Next).Bytes);
        Assert.Equal(terminal.Id, Assert.Single(manager.ListTerminals("task", binding.OwnerGeneration)).Terminal.Id);
        Assert.Throws<InvalidOperationException>(() => manager.ReadTerminal(binding with { OwnerGeneration = Guid.NewGuid() }, terminal.Id, 0));

        // Stopping leaves the terminal in Stopped status until RemoveTerminal takes it away.
        Assert.Equal(BackgroundShellStatus.Stopped, (await manager.StopTerminalAsync(binding, terminal.Id, default)).Status);
        Assert.True(manager.RemoveTerminal(binding, terminal.Id));
    }
}
