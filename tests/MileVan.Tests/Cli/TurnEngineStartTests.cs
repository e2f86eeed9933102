namespace MileVan.Tests.Cli;

/// <summary>The turn engine's jobs run through milevan's own start on the Ollama stand-in.</summary>
[Collection(nameof(MilevanStartTests))]
public sealed class TurnEngineStartTests
{
    /// <summary>/compact, then a message: the compaction lines print and the model gets the earlier exchanges as one summary.</summary>
    [Fact]
    public async Task Compact_sends_the_next_message_with_the_earlier_exchanges_summarised()
    {
        await using var cli = await Cli.StartAsync();
        var run = await cli.MainAsync("first about apples\nsecond about pears\nthird about plums\n/compact\nfourth\n/quit\n");
        Assert.Contains("[compacting context…]", run.Output);
        Assert.Contains("[context compacted:", run.Output);
        var last = cli.Requests[^1];
        Assert.Contains("Summary of the earlier part of this conversation", last);
        Assert.Contains("- Asked: first about apples", last);
    }

    /// <summary>A lane that declines (harness.decline) hands the request to the next lane; with --no-handoff the turn stays on it.</summary>
    [Fact]
    public async Task A_declining_lane_hands_the_turn_on_unless_no_handoff_is_given()
    {
        await using var cli = await Cli.StartAsync("alpha", "beta");
        const string decline = "harness_decline {\"reason\":\"not mine\"}";
        var handed = await cli.MainAsync("", "-p", decline);
        Assert.Contains("[hand-off: ollama-alpha-latest → ollama-beta-latest — The previous lane declined: not mine]", handed.Output);
        var kept = await cli.MainAsync("", "--no-handoff", "-p", decline);
        Assert.DoesNotContain("[hand-off:", kept.Output);
        Assert.DoesNotContain("ollama-beta", kept.Output);
    }

    /// <summary>The file primitives offered to a turn: fs.write_file creates a file, fs.read_file returns it, and a write of an
    /// existing file that the turn did not read is refused.</summary>
    [Fact]
    public async Task The_file_primitives_write_and_read_repository_files_and_refuse_an_unread_overwrite()
    {
        await using var cli = await Cli.StartAsync();
        await cli.MainAsync("", "-p", "fs_write_file {\"path\":\"notes/todo.txt\",\"content\":\"buy milk\"}");
        Assert.Equal("buy milk", File.ReadAllText(Path.Combine(cli.Repo, "notes", "todo.txt")));
        var read = await cli.MainAsync("", "-p", "fs_read_file {\"path\":\"notes/todo.txt\"}");
        Assert.Contains("\"content\":\"buy milk\"", read.Output);
        var overwrite = await cli.MainAsync("", "-p", "fs_write_file {\"path\":\"notes/todo.txt\",\"content\":\"stale\"}");
        Assert.Contains("was not read in this turn", overwrite.Output);
        Assert.Equal("buy milk", File.ReadAllText(Path.Combine(cli.Repo, "notes", "todo.txt")));
    }

    /// <summary>The file primitives resolve paths by the coding tools' workspace rule: a path outside the repository and the
    /// profile's settings file (the profile inside the repository) are refused with its message and not written.</summary>
    [Fact]
    public async Task The_file_primitives_refuse_a_path_outside_the_workspace_and_the_protected_settings()
    {
        await using var cli = await Cli.StartAsync();
        cli.Set("MILEVAN_HOME", Path.Combine(cli.Repo, "profile"));
        var escape = $"../{Path.GetFileName(cli.Repo)}-escape.txt";
        var outside = await cli.MainAsync("", "-p", $"fs_write_file {{\"path\":\"{escape}\",\"content\":\"x\"}}");
        Assert.Contains($"{escape} is outside the workspace.", outside.Output);
        var settings = await cli.MainAsync("", "-p", "fs_write_file {\"path\":\"profile/settings.json\",\"content\":\"{}\"}");
        Assert.Contains("profile/settings.json is protected application data.", settings.Output);
        Assert.False(File.Exists(Path.Combine(cli.Repo, escape)) || File.Exists(Path.Combine(cli.Repo, "profile", "settings.json")));
    }

    /// <summary>Under /budget, a request to a lane with no known price is held with the reason, and a request to the local
    /// model (no provider charge) is admitted and answered.</summary>
    [Fact]
    public async Task A_capped_task_holds_a_request_it_cannot_bound_and_admits_the_local_model()
    {
        await using var cli = await Cli.StartAsync();
        cli.Set("MILEVAN_CodingLanes__Lanes__0__Name", "paid");
        cli.Set("MILEVAN_CodingLanes__Lanes__0__Provider", "OpenAI");
        cli.Set("MILEVAN_CodingLanes__Lanes__0__Model", "stub-model");
        cli.Set("MILEVAN_LlmProviders__OpenAI__Endpoint", cli.Address + "v1");
        var run = await cli.MainAsync("/key openai test-key\n/budget 0.0001\nto the paid lane\n/lane ollama-stub-model-latest\nto the local lane\n/quit\n", "--json");
        Assert.Contains("Held: OpenAI/stub-model has no known price", run.Output);
        Assert.DoesNotContain("You said: to the paid lane", run.Output);
        Assert.Contains("You said: to the local lane", run.Output);
    }

    /// <summary>A memory saved in one session is in the next session's turn (the personal-memory injector); a temporary chat gets none.</summary>
    [Fact]
    public async Task A_remembered_fact_reaches_the_next_sessions_turn_but_not_a_temporary_chat()
    {
        await using var cli = await Cli.StartAsync();
        await cli.MainAsync("", "-p", "memory_remember {\"text\":\"My favourite colour is teal\"}");
        var next = await cli.MainAsync("", "-p", "which colour do I like?");
        Assert.Contains("<context source=\"personal-memory\">", next.Output);
        Assert.Contains("- My favourite colour is teal.", next.Output);
        var temporary = await cli.MainAsync("", "--temporary", "-p", "which colour do I like?");
        Assert.Contains("You said: which colour do I like?", temporary.Output);
        Assert.DoesNotContain("teal", temporary.Output);
    }
}
