extern alias milevan;

using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MileVan.Tests.Coding;
using Ollama.Stub;

namespace MileVan.Tests.Cli;

/// <summary>The turn engine's jobs run through milevan's own start on the Ollama stand-in.</summary>
[Collection(nameof(MilevanStartTests))]
public sealed class TurnEngineStartTests
{
    /// <summary>/compact, then a message: the compaction lines print and the model gets the earlier exchanges as one summary.</summary>
    [Fact]
    public async Task Compact_sends_the_next_message_with_the_earlier_exchanges_summarised()
    {
        await using var milevan = await Milevan.StartAsync();
        var run = await milevan.RunAsync("first about apples\nsecond about pears\nthird about plums\n/compact\nfourth\n/quit\n", "--repo", milevan.Repo);
        Assert.Contains("[compacting context…]", run.Output);
        Assert.Contains("[context compacted:", run.Output);
        var last = milevan.Requests[^1];
        Assert.Contains("Summary of the earlier part of this conversation", last);
        Assert.Contains("- Asked: first about apples", last);
    }

    /// <summary>A lane that declines (harness.decline) hands the request to the next lane; with --no-handoff the turn stays on it.</summary>
    [Fact]
    public async Task A_declining_lane_hands_the_turn_on_unless_no_handoff_is_given()
    {
        await using var milevan = await Milevan.StartAsync("alpha", "beta");
        const string decline = "harness_decline {\"reason\":\"not mine\"}";
        var handed = await milevan.RunAsync("", "--repo", milevan.Repo, "-p", decline);
        Assert.Contains("[hand-off: ollama-alpha:latest → ollama-beta:latest — The previous lane declined: not mine]", handed.Output);
        var kept = await milevan.RunAsync("", "--repo", milevan.Repo, "--no-handoff", "-p", decline);
        Assert.DoesNotContain("[hand-off:", kept.Output);
        Assert.DoesNotContain("ollama-beta", kept.Output);
    }

    /// <summary>The file primitives offered to a turn: fs.write_file creates a file, fs.read_file returns it, and a write of an
    /// existing file that the turn did not read is refused.</summary>
    [Fact]
    public async Task The_file_primitives_write_and_read_repository_files_and_refuse_an_unread_overwrite()
    {
        await using var milevan = await Milevan.StartAsync();
        await milevan.RunAsync("", "--repo", milevan.Repo, "-p", "fs_write_file {\"path\":\"notes/todo.txt\",\"content\":\"buy milk\"}");
        Assert.Equal("buy milk", File.ReadAllText(Path.Combine(milevan.Repo, "notes", "todo.txt")));
        var read = await milevan.RunAsync("", "--repo", milevan.Repo, "-p", "fs_read_file {\"path\":\"notes/todo.txt\"}");
        Assert.Contains("\"content\":\"buy milk\"", read.Output);
        var overwrite = await milevan.RunAsync("", "--repo", milevan.Repo, "-p", "fs_write_file {\"path\":\"notes/todo.txt\",\"content\":\"stale\"}");
        Assert.Contains("was not read in this turn", overwrite.Output);
        Assert.Equal("buy milk", File.ReadAllText(Path.Combine(milevan.Repo, "notes", "todo.txt")));
    }

    /// <summary>Under /budget, a request to a lane with no known price is held with the reason, and a request to the local
    /// model (no provider charge) is admitted and answered.</summary>
    [Fact]
    public async Task A_capped_task_holds_a_request_it_cannot_bound_and_admits_the_local_model()
    {
        await using var milevan = await Milevan.StartAsync();
        milevan.Settings["CodingLanes__Lanes__0__Name"] = "paid";
        milevan.Settings["CodingLanes__Lanes__0__Provider"] = "OpenAI";
        milevan.Settings["CodingLanes__Lanes__0__Model"] = "stub-model";
        milevan.Settings["LlmProviders__OpenAI__Endpoint"] = milevan.Address + "v1";
        var run = await milevan.RunAsync("/key openai test-key\n/budget 0.0001\nto the paid lane\n/lane ollama-stub-model:latest\nto the local lane\n/quit\n",
            "--repo", milevan.Repo, "--json");
        Assert.Contains("Held: OpenAI/stub-model has no known price", run.Output);
        Assert.DoesNotContain("You said: to the paid lane", run.Output);
        Assert.Contains("You said: to the local lane", run.Output);
    }

    /// <summary>A memory saved in one session is in the next session's turn (the personal-memory injector); a temporary chat gets none.</summary>
    [Fact]
    public async Task A_remembered_fact_reaches_the_next_sessions_turn_but_not_a_temporary_chat()
    {
        await using var milevan = await Milevan.StartAsync();
        await milevan.RunAsync("", "--repo", milevan.Repo, "-p", "memory_remember {\"text\":\"My favourite colour is teal\"}");
        var next = await milevan.RunAsync("", "--repo", milevan.Repo, "-p", "which colour do I like?");
        Assert.Contains("<context source=\"personal-memory\">", next.Output);
        Assert.Contains("- My favourite colour is teal.", next.Output);
        var temporary = await milevan.RunAsync("", "--repo", milevan.Repo, "--temporary", "-p", "which colour do I like?");
        Assert.Contains("You said: which colour do I like?", temporary.Output);
        Assert.DoesNotContain("teal", temporary.Output);
    }

    /// <summary>A profile, a scratch repository and the stand-in model, with the chat requests it gets; milevan runs in-process.</summary>
    private sealed class Milevan : IAsyncDisposable
    {
        private readonly WebApplication _model;

        private Milevan(WebApplication model) => _model = model;

        public string Home { get; } = Directory.CreateTempSubdirectory("milevan-home-").FullName;

        public string Repo { get; } = Directory.CreateTempSubdirectory("milevan-repo-").FullName;

        public List<string> Requests { get; } = [];

        /// <summary>Settings given to milevan as MILEVAN_ environment variables.</summary>
        public Dictionary<string, string> Settings { get; } = [];

        /// <summary>The stand-in's address, ending in a slash.</summary>
        public string Address => _model.Urls.Single() + "/";

        public static async Task<Milevan> StartAsync(params string[] models)
        {
            var model = StubServer.Build(new Uri("http://127.0.0.1:0"), models.Length > 0 ? models : ["stub-model"]);
            var milevan = new Milevan(model);
            model.Use(async (HttpContext context, RequestDelegate next) =>
            {
                if (context.Request.Path.Value?.EndsWith("/chat", StringComparison.Ordinal) == true
                    || context.Request.Path.Value?.EndsWith("/completions", StringComparison.Ordinal) == true)
                {
                    context.Request.EnableBuffering();
                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
                    var body = await reader.ReadToEndAsync();
                    lock (milevan.Requests) milevan.Requests.Add(body);
                    context.Request.Body.Position = 0;
                }
                await next(context);
            });
            await model.StartAsync();
            TaskWorktreesTests.Git(milevan.Repo, "init", "-q", "-b", "main");
            return milevan;
        }

        /// <summary>milevan with <paramref name="args"/> and <paramref name="input"/> on standard input: its exit code and what it printed (both streams).</summary>
        public async Task<(int Exit, string Output)> RunAsync(string input, params string[] args)
        {
            Environment.SetEnvironmentVariable("MILEVAN_HOME", Home);
            Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", _model.Urls.Single());
            foreach (var (key, value) in Settings) Environment.SetEnvironmentVariable("MILEVAN_" + key, value);
            var (stdin, stdout, stderr) = (Console.In, Console.Out, Console.Error);
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            var both = TextWriter.Synchronized(output);
            Console.SetOut(both);
            Console.SetError(both);
            try
            {
                return (await milevan::Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Environment.SetEnvironmentVariable("MILEVAN_HOME", null);
                Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", null);
                foreach (var key in Settings.Keys) Environment.SetEnvironmentVariable("MILEVAN_" + key, null);
            }
        }

        public async ValueTask DisposeAsync() => await _model.DisposeAsync();
    }
}
