using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using MileVan.Hosting;
using MileVan.Hosting.Goals;
using MileVan.Tests.Coding;
using SydeTor.Agent.Communication;

namespace MileVan.Tests.Cli;

[CollectionDefinition(nameof(MilevanStartTests), DisableParallelization = true)]
[Collection(nameof(MilevanStartTests))]
public sealed class MilevanStartTests
{
    /// <summary>milevan -p through its own start: the host composed, the stand-in's lane chosen, the answer printed, exit 0.</summary>
    [Fact]
    public async Task A_prompt_runs_one_turn_on_the_local_model_and_prints_its_answer()
    {
        await using var cli = await Cli.StartAsync();
        var (exit, output) = await cli.MainAsync("", "-p", "hello");
        Assert.Equal(0, exit);
        Assert.Contains("You said: hello", output);
    }

    /// <summary>The profile's settings.json is read at start: its UserPromptSubmit hook's output reaches the turn, and its
    /// deny rule keeps code.grep from the model.</summary>
    [Fact]
    public async Task The_hooks_and_deny_rules_in_the_profiles_settings_json_apply_to_a_prompt()
    {
        await using var cli = await Cli.StartAsync();
        File.WriteAllText(Path.Combine(cli.Paths.RootDirectory, "settings.json"), """
            { "Coding": { "Hooks": { "Entries": [ { "Event": "UserPromptSubmit", "Command": "echo branch is main" } ] },
                          "Permissions": { "Deny": [ "code.grep" ] } } }
            """);
        var (exit, output) = await cli.MainAsync("", "-p", """code_grep {"pattern":"hello"}""");
        Assert.Equal(0, exit);
        Assert.Contains("You said: code_grep", output);
        Assert.Contains("branch is main", output);
    }

    /// <summary>With the personal Chrome profile chosen, computer.observe connects to the address that profile's running
    /// browser publishes in its DevToolsActivePort (here one that refuses), as Settings' Connect to Chrome does.</summary>
    [Fact]
    public async Task Computer_control_on_the_personal_profile_connects_to_its_running_browser()
    {
        await using var cli = await Cli.StartAsync();
        var profile = Directory.CreateTempSubdirectory("chrome-profile-").FullName;
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        File.WriteAllText(Path.Combine(profile, "DevToolsActivePort"), $"{port}\n/devtools/browser/mine\n");
        File.WriteAllText(cli.Paths.UserConfigPath, JsonSerializer.Serialize(new
            { Coding = new { Computer = new { Enabled = true, UsePersonalChrome = true, PersonalChromeUserDataDirectory = profile } } }));
        var (exit, output) = await cli.MainAsync("", "-p", "computer_observe {}");
        Assert.Equal(0, exit);
        Assert.Contains($"ws://127.0.0.1:{port}/devtools/browser/mine", output);
    }

    /// <summary>The REPL through the start: a turn's agents.spawn starts an agent whose own turn runs on the local model, a later
    /// turn's agents.wait returns its answer, /agents lists it with its state, and a spawn without a task is refused.</summary>
    [Fact]
    public async Task An_agent_spawned_in_one_turn_is_waited_for_in_the_next_and_listed()
    {
        await using var cli = await Cli.StartAsync();
        var (exit, output) = await cli.MainAsync("agents_spawn {\"task\":\"say hi\"}\nagents_wait {}\n/agents\nagents_spawn {\"task\":\"\"}\n/quit\n");
        Assert.Equal(0, exit);
        Assert.Contains("\"state\":\"idle\"", output);
        Assert.Contains("\"result\":\"You said: You are an agent", output);
        Assert.Matches(@"[0-9a-f]{8}  idle +say hi", output);
        Assert.Contains("Describe the agent's task.", output);
    }

    /// <summary>--lane codex with a connected app's HTTP MCP server configured, which the lane hands Codex by url: the
    /// milevan MCP server still lists the host's tools (the app's among them, each with an object input schema), so
    /// code_grep runs, and the app's tool message_watch.wait answers a turn.</summary>
    [Fact]
    public async Task The_codex_lane_keeps_the_hosts_tools_and_reaches_a_connected_apps_tool()
    {
        await using var cli = await Cli.StartAsync();
        await using var lanverel = await cli.ConnectLanverelAsync();
        cli.UseCodex();
        var (exit, output) = await cli.MainAsync("", "--lane", "codex", "-p", """code_grep {"pattern":"hello"}""");
        Assert.Equal(0, exit);
        Assert.Contains("""The tool returned: "{"matches":[{"path":"hello.txt","line":1,"text":"hello"}]""", output);
        (exit, output) = await cli.MainAsync("", "--lane", "codex", "-p", """message_watch.wait {"accountId":"6f1c2a4e-0000-4000-8000-000000000001","sender":"ann@example.com","sinceUtc":"2025-01-01T00:00:00Z","deadlineUtc":"2025-01-02T00:00:00Z"}""");
        Assert.Equal(0, exit);
        Assert.Contains("""The tool returned: "{"status":"expired","complete":true""", output);
    }

    /// <summary>--lane codex-tools (the Codex CLI as the tool loop's model, its answer plain text): the stand-in's
    /// TOOL_CALL line runs code_grep in the loop, and its next answer quotes the result.</summary>
    [Fact]
    public async Task The_codex_tools_lane_runs_a_tool_through_the_providers_tool_loop()
    {
        await using var cli = await Cli.StartAsync();
        cli.UseCodex();
        var (exit, output) = await cli.MainAsync("", "--lane", "codex-tools", "-p", """code_grep {"pattern":"hello"}""");
        Assert.Equal(0, exit);
        Assert.Contains("""The tool returned: "{"matches":[{"path":"hello.txt","line":1,"text":"hello"}]""", output);
    }

    /// <summary>A /goal turn in the REPL runs as the goal's worker: resumed after a message reached its inbox, the goal's
    /// goal_messages.read returns that message.</summary>
    [Fact]
    public async Task A_goal_turn_reads_the_message_sent_to_its_inbox()
    {
        await using var cli = await Cli.StartAsync();
        IEnumerable<string> Typed()
        {
            yield return "/goal goal_messages_read {\"afterSequence\":0}";
            var goals = new FileCodingGoalStore(cli.Paths);
            var goal = goals.WithGoalsAsync(rows => Task.FromResult(rows.Single())).GetAwaiter().GetResult();
            new FileGoalMailbox(cli.Paths, goals).SendAsync(goal.Id, new GoalMessageCommand("m1", "Mention the new CLI",
                GoalMessageKind.Instruction, new GoalMessageOrigin("chat", "u1", "owner"))).GetAwaiter().GetResult();
            yield return "/goal resume";
        }
        var (exit, output) = await cli.MainAsync(new Lines(Typed().GetEnumerator()));
        Assert.Equal(0, exit);
        Assert.Contains("Mention the new CLI", output);
    }

    /// <summary>A /goal turn on the codex lane is the goal's worker through the bridge too: its judge is reached under the
    /// router's name for the CLI (CodexCli) and answers, and resumed after a message reached its inbox, its
    /// goal_messages.read returns that message.</summary>
    [Fact]
    public async Task A_goal_turn_on_the_codex_lane_is_judged_and_reads_the_message_sent_to_its_inbox()
    {
        await using var cli = await Cli.StartAsync();
        cli.UseCodex();
        var goals = new FileCodingGoalStore(cli.Paths);
        string? judged = null;
        IEnumerable<string> Typed()
        {
            yield return "/goal goal_messages_read {\"afterSequence\":0}";
            var goal = goals.WithGoalsAsync(rows => Task.FromResult(rows.Single())).GetAwaiter().GetResult();
            judged = goal.LastFailure;
            new FileGoalMailbox(cli.Paths, goals).SendAsync(goal.Id, new GoalMessageCommand("m1", "Mention the new CLI",
                GoalMessageKind.Instruction, new GoalMessageOrigin("chat", "u1", "owner"))).GetAwaiter().GetResult();
            yield return "/goal resume";
        }
        var (exit, output) = await cli.MainAsync(new Lines(Typed().GetEnumerator()), "--lane", "codex");
        Assert.Equal(0, exit);
        Assert.StartsWith("The judge's answer could not be read", judged);
        Assert.Contains("Mention the new CLI", output);
    }

    private sealed class Lines(IEnumerator<string> lines) : TextReader
    {
        public override string? ReadLine() => lines.MoveNext() ? lines.Current : null;
    }

    /// <summary>--preview-task and --create-task through the start: the checked choices printed as one JSON line, then a
    /// task made on a new worktree from the previewed branch and commit, its id and checkout printed.</summary>
    [Fact]
    public async Task The_task_command_previews_a_projects_choices_and_creates_a_task_on_one()
    {
        await using var cli = await Cli.StartAsync();
        var commit = TaskWorktreesTests.Git(cli.Repo, "rev-parse", "HEAD");
        var (exit, preview) = await cli.MainAsync("", "--preview-task");
        Assert.Equal(0, exit);
        var branch = JsonDocument.Parse(preview).RootElement.GetProperty("executionState").GetProperty("branches")[0];
        Assert.Equal(commit, branch.GetProperty("commit").GetString());

        (exit, var created) = await cli.MainAsync("", "--create-task", "--from-branch", "refs/heads/main", "--base", commit);
        Assert.Equal(0, exit);
        var task = JsonDocument.Parse(created).RootElement.GetProperty("task");
        Assert.Contains(task.GetProperty("id").GetString()!, TaskWorktreesTests.Git(cli.Repo, "worktree", "list"));
        Assert.StartsWith(cli.Paths.RootDirectory, task.GetProperty("workingRoot").GetString());
    }

    /// <summary>A turn that edits a file passes the acceptance gate (ShellExecTool is a service) and prints its answer.</summary>
    [Fact]
    public async Task A_turn_that_edits_a_file_prints_its_answer()
    {
        await using var cli = await Cli.StartAsync();
        var (exit, output) = await cli.MainAsync("", "-p", """code_edit_file {"path":"c.md","oldText":"","newText":"x"}""");
        Assert.Equal(0, exit);
        Assert.Contains("The tool returned", output);
        Assert.Equal("x", File.ReadAllText(Path.Combine(cli.Repo, "c.md")));
    }

    /// <summary>A model call the server refuses prints the server's reason.</summary>
    [Fact]
    public async Task A_failing_model_call_prints_its_reason()
    {
        await using var cli = await Cli.StartAsync();
        var (exit, output) = await cli.MainAsync("", "--model", "nosuch-model", "-p", "hi");
        Assert.Equal(1, exit);
        Assert.Contains("error: Ollama: 404", output);
    }

    /// <summary>An unknown lane is reported (at the start and in the REPL); a leading @path of a file attaches it, and a
    /// missing one gets a note.</summary>
    [Fact]
    public async Task An_unknown_lane_is_reported_and_a_leading_file_mention_attaches_the_file()
    {
        await using var cli = await Cli.StartAsync();
        Assert.Equal(2, (await cli.MainAsync("", "--lane", "nosuch", "-p", "hi")).Exit);
        var (_, output) = await cli.MainAsync("/lane nosuch\n@nosuch hi\n@hello.txt what is in it?\nlook at @missing.txt\n");
        Assert.Equal(2, output.Split("Unknown lane 'nosuch'").Length - 1);
        Assert.Contains("<file path=\"hello.txt\">", output);
        Assert.Contains("[@] missing.txt does not exist", output);
    }

    /// <summary>/new starts a conversation of its own: the next message goes into a second session.</summary>
    [Fact]
    public async Task New_starts_another_conversation()
    {
        await using var cli = await Cli.StartAsync();
        var (_, output) = await cli.MainAsync("first\n/new\nsecond\n");
        Assert.Contains("Started a new conversation.", output);
        Assert.Equal(2, (await cli.Sessions.ListAsync()).Count);
    }

    /// <summary>/compare with --judge on the discovered lanes, named as --list-lanes prints them: the verdict names them so.</summary>
    [Fact]
    public async Task Compare_with_a_judge_takes_and_names_the_discovered_lanes()
    {
        await using var cli = await Cli.StartAsync("stub-model", "other-model");
        var (_, output) = await cli.MainAsync("/compare --models ollama-stub-model-latest,ollama-other-model-latest --judge ollama-other-model-latest which?\n");
        Assert.Contains("the judge ollama-other-model-latest picked ollama-", output);
        Assert.Contains("## ollama-other-model-latest", output);
    }

    /// <summary>An unknown CLI to install and a session id outside the profile are reported, exit 1.</summary>
    [Fact]
    public async Task Install_cli_and_bench_open_report_a_wrong_name()
    {
        await using var cli = await Cli.StartAsync();
        var (exit, output) = await cli.MainAsync("", "--install-cli", "nosuchcli");
        Assert.Equal((1, true), (exit, output.Contains("No subscription CLI is named nosuchcli")));
        (exit, output) = await cli.MainAsync("", "--bench-open", "../x");
        Assert.Equal((1, true), (exit, output.Contains("Invalid conversation id")));
    }

    /// <summary>A missing repository folder (--serve) and a profile settings.json that is not JSON (-p) are reported in
    /// one line, exit 1.</summary>
    [Fact]
    public async Task A_missing_repository_and_a_broken_settings_json_are_reported_in_one_line()
    {
        await using var cli = await Cli.StartAsync();
        var missing = Path.Combine(cli.Repo, "missing");
        var (exit, output) = await cli.MainAsync("", "--serve", "--repo", missing, "--task", "x");
        Assert.Equal((1, $"Repository path does not exist: {missing}\n"), (exit, output));
        File.WriteAllText(cli.Paths.UserConfigPath, """{ "Coding": { "Hooks": { broken""");
        (exit, output) = await cli.MainAsync("", "-p", "hi");
        Assert.Equal((1, $"Failed to load configuration from file '{cli.Paths.UserConfigPath}'.\n"), (exit, output));
    }

    /// <summary>/install lists a CLI that is installed but not signed in as installed.</summary>
    [Fact]
    public async Task Install_lists_a_cli_waiting_for_sign_in_as_installed()
    {
        await using var cli = await Cli.StartAsync();
        var bin = Directory.CreateTempSubdirectory("milevan-bin-").FullName;
        File.WriteAllText(Path.Combine(bin, "claude"), "#!/bin/sh\necho 1.0.0\n");
        File.SetUnixFileMode(Path.Combine(bin, "claude"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        cli.Set("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        cli.Set("HOME", bin);
        var (_, output) = await cli.MainAsync("/install\n");
        Assert.Contains("installed (sign in: /login claude)", output);
    }

    /// <summary>--serve, its standard input open, ends on SIGTERM and withdraws its discovery record.</summary>
    [Fact]
    public async Task Serve_ends_on_sigterm_and_withdraws_its_record()
    {
        await using var cli = await Cli.StartAsync();
        var commit = TaskWorktreesTests.Git(cli.Repo, "rev-parse", "HEAD");
        var (_, created) = await cli.MainAsync("", "--create-task", "--repo", cli.Repo, "--from-branch", "refs/heads/main", "--base", commit);
        var task = JsonDocument.Parse(created).RootElement.GetProperty("task");
        var id = task.GetProperty("id").GetString()!;
        bool Published() => Directory.EnumerateFiles(HeadlessTaskHost.DiscoveryDirectory, "*.json").Any(f => File.ReadAllText(f).Contains(id));
        // Standard input stays open (nothing written) until the test ends and closes its writing end.
        using var input = new AnonymousPipeServerStream(PipeDirection.Out);
        var serving = cli.MainAsync(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)), "--serve", "--repo", task.GetProperty("workingRoot").GetString()!, "--task", id);
        for (var i = 0; i < 300 && !Published() && !serving.IsCompleted; i++) await Task.Delay(100);
        Assert.True(Published());
        Process.Start("kill", ["-TERM", Environment.ProcessId.ToString()])!.WaitForExit();
        Assert.Equal(0, (await serving.WaitAsync(TimeSpan.FromSeconds(30))).Exit);
        Assert.False(Published());
    }

    /// <summary>--temporary saves a temporary session, and memory_recall reads no memory in it.</summary>
    [Fact]
    public async Task A_temporary_session_is_saved_as_temporary_and_recalls_no_memory()
    {
        await using var cli = await Cli.StartAsync();
        await cli.MainAsync("", "-p", """memory_remember {"text":"I like green tea"}""");
        var (_, output) = await cli.MainAsync("", "--temporary", "-p", "memory_recall {}");
        Assert.Contains("memory is not read", output);
        Assert.DoesNotContain("green tea", output);
        Assert.Single(await cli.Sessions.ListAsync(), s => s.Temporary);
    }

    /// <summary>A turn touches its session: it takes its title from the first message, and -c continues the session used last.</summary>
    [Fact]
    public async Task A_turn_touches_its_session_and_continue_takes_the_one_used_last()
    {
        await using var cli = await Cli.StartAsync();
        await cli.MainAsync("", "-p", "first about alpha");
        var alpha = (await cli.Sessions.ListAsync()).Single().Id;
        await cli.MainAsync("", "-p", "then about beta");
        await cli.MainAsync("", "-r", alpha, "-p", "more about alpha");
        var (_, output) = await cli.MainAsync("", "-c");
        Assert.Contains($"Resumed session {alpha[..8]} \"first about alpha\"", output);
    }

    /// <summary>A fact remembered in a -p turn is saved before the program ends: the next run's memory_recall finds it.</summary>
    [Fact]
    public async Task A_fact_remembered_in_a_prompt_is_recalled_by_the_next_run()
    {
        await using var cli = await Cli.StartAsync();
        await cli.MainAsync("", "-p", "Remember that the deploy script lives in tools/deploy.sh.");
        var (_, output) = await cli.MainAsync("", "-p", """memory_recall {"query":"deploy"}""");
        Assert.Contains("tools/deploy.sh", output);
    }
}
