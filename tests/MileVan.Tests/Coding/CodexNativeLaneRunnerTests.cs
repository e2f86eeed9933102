/*
 * Tests the codex lane runner by pointing it at a shell script, written into a temporary
 * directory, that records its arguments and stdin and prints canned JSONL events. Each run streams
 * turn events, and the tests check how those events are mapped, that the thread id lands in
 * conversation state and session messages are saved, and how a second turn resumes the thread.
 * They also cover how a failure is classified, how cancellation works and what start info a
 * confined turn gets. Two in-memory stores replace real storage, and the script-based tests return
 * early on Windows because they need /bin/sh and Unix file modes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using SydeTor.Coding.Native;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Coding;

public sealed class CodexNativeLaneRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory and its own
    /// args.txt and prompt.txt; Dispose deletes the directory recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("codex-lane-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A stand-in codex executable: keeps its argv and stdin, then prints the given JSONL, runs <paramref name="then"/> and exits.</summary>
    private string FakeCodex(string output, int exit = 0, string stderr = "", string then = "")
    {
        // The script is always named codex in the test's directory, so a second call in the same
        // test overwrites the first.
        var path = Path.Combine(_dir, "codex");
        // Each argument goes on its own line of args.txt, so tests can index the argv; stdin goes
        // to prompt.txt. The quoted 'JSON' heredoc prints the output literally, without shell
        // expansion. Carriage returns are stripped so the shebang and the heredoc terminator still
        // match if the source has CRLF endings.
        File.WriteAllText(path, $"""
            #!/bin/sh
            printf '%s\n' "$@" > "{_dir}/args.txt"
            cat > "{_dir}/prompt.txt"
            cat <<'JSON'
            {output}
            JSON
            {then}
            printf '%s' '{stderr}' >&2
            exit {exit}
            """.Replace("\r", ""));
        // Without the execute bit the runner could not launch the script directly.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private CodexNativeLaneRunner Runner(string executable, Conversations conversations, Sessions sessions) =>
        new(conversations, sessions, Options.Create(new CodingOptions()), NullLogger<CodexNativeLaneRunner>.Instance)
        {
            // Replacing the resolver makes the runner launch the script instead of locating a real
            // codex.
            ExecutableResolver = () => executable,
        };

    /// <summary>
    /// The model text "gpt-5@high" is split by the runner into -m gpt-5 and a
    /// model_reasoning_effort setting, as the argument checks below show; NewMessageCount 1 marks
    /// the single user message as new.
    /// </summary>
    private NativeLaneTurn Turn(string text) => new()
    {
        ConversationId = "conv-1",
        Lane = new CodingLane("codex", CodexNativeLaneRunner.ProviderId, "gpt-5@high"),
        RepositoryRoot = _dir,
        Messages = [ChatMessage.Text(ChatRole.User, text)],
        NewMessageCount = 1,
    };

    [Fact]
    public async Task A_turn_runs_codex_reads_its_events_keeps_the_transcript_and_resumes_the_thread()
    {
        // Returning early makes the test report as passed on Windows, not skipped.
        if (OperatingSystem.IsWindows())
            return;
        // Four events: the thread starts, a command runs, the agent replies, and the turn ends
        // with usage of 10 input and 4 output tokens.
        var codex = FakeCodex("""
            {"type":"thread.started","thread_id":"th-1"}
            {"type":"item.completed","item":{"id":"c1","type":"command_execution","command":"ls","exit_code":0,"aggregated_output":"a.txt","status":"completed"}}
            {"type":"item.completed","item":{"id":"m1","type":"agent_message","text":"Done."}}
            {"type":"turn.completed","usage":{"input_tokens":10,"output_tokens":4}}
            """);
        var conversations = new Conversations();
        var sessions = new Sessions();
        var runner = Runner(codex, conversations, sessions);

        var events = new List<TurnEvent>();
        await foreach (var evt in runner.RunAsync(Turn("List the files")))
            events.Add(evt);

        // The command item becomes exactly one started/completed pair marked as process execution,
        // and the agent text arrives with a trailing newline; usage sums to 10 + 4 = 14.
        var started = Assert.Single(events.OfType<ToolCallStarted>());
        Assert.Equal((CodexNativeLaneRunner.CommandToolName, ToolSideEffect.ProcessExec), (started.ToolName, started.SideEffect));
        Assert.False(Assert.Single(events.OfType<ToolCallCompleted>()).IsError);
        Assert.Equal("Done.\n", Assert.Single(events.OfType<TextChunk>()).Delta);
        Assert.Equal(14, events.OfType<TurnUsageReported>().Sum(u => u.InputTokens + u.OutputTokens));
        Assert.Null(Assert.IsType<TurnCompleted>(events[^1]).Error);
        // The thread id stored under this key is what the second run reads to pass resume th-1.
        Assert.Equal("th-1", conversations.State[CodexNativeLaneRunner.ThreadStateKey]);
        Assert.Equal(4, sessions.Messages.Count);

        var args = File.ReadAllLines(Path.Combine(_dir, "args.txt"));
        Assert.Equal(["exec", "--json"], args[..2]);
        Assert.Contains("--dangerously-bypass-approvals-and-sandbox", args);
        // The value after -m is the model name with the @high suffix removed.
        Assert.Equal(("gpt-5", "model_reasoning_effort=\"high\""), (args[Array.IndexOf(args, "-m") + 1], args[Array.IndexOf(args, "model_reasoning_effort=\"high\"")]));
        Assert.Contains("List the files", File.ReadAllText(Path.Combine(_dir, "prompt.txt")));

        // The second run uses the same script, overwriting args.txt and prompt.txt; its prompt
        // must begin with the catalog's follow-up head.
        await foreach (var _ in runner.RunAsync(Turn("And the tests?"))) { }
        args = File.ReadAllLines(Path.Combine(_dir, "args.txt"));
        Assert.Equal("th-1", args[Array.IndexOf(args, "resume") + 1]);
        Assert.StartsWith(AgentRuntimeCatalog.GetTaskFollowUpHead(AgentInstructionKeys.CodexTaskFollowUp),
            File.ReadAllText(Path.Combine(_dir, "prompt.txt")));
    }

    [Fact]
    public async Task A_failed_exit_reports_the_error_with_its_kind_and_what_to_do()
    {
        if (OperatingSystem.IsWindows())
            return;
        // The script prints no events and exits 1; its stderr text is the only sign of an
        // authentication problem.
        var runner = Runner(FakeCodex("", exit: 1, stderr: "401 Unauthorized: run codex login"), new Conversations(), new Sessions());

        // Keeps the last TurnCompleted seen, ignoring every other event.
        TurnCompleted? completed = null;
        await foreach (var evt in runner.RunAsync(Turn("Hello")))
            completed = evt as TurnCompleted ?? completed;

        Assert.Equal("Codex exited with status 1.", completed!.Error);
        Assert.Equal(LlmFailureCategory.Authentication, completed.Category);
        Assert.NotNull(completed.Remediation);
    }

    [Fact]
    public async Task The_callers_token_stops_a_running_turn_when_the_turns_own_token_is_none()
    {
        if (OperatingSystem.IsWindows())
            return;
        // When the second argument is --help the script exits at once; otherwise it sleeps 30
        // seconds, so the turn is still running when cancellation arrives.
        var runner = Runner(FakeCodex("""{"type":"item.completed","item":{"id":"m1","type":"agent_message","text":"Working."}}""", then: "[ \"$2\" = --help ] || sleep 30"),
            new Conversations(), new Sessions());
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            // With the turn's own token set to None, only the token passed to RunAsync can stop
            // the turn; cancelling on the first text chunk must surface as
            // OperationCanceledException instead of a 30-second wait.
            await foreach (var evt in runner.RunAsync(Turn("Hello") with { ExternalCancellation = CancellationToken.None }, cts.Token))
                if (evt is TextChunk) cts.Cancel();
        });
    }

    [Fact]
    public void A_confined_turn_needs_both_ignore_flags()
    {
        // When the last flag is false the build throws the confinement reason; when both are true
        // the arguments include mcp_servers={} and drop the bypass flag that the unconfined turn
        // gets.
        var turn = Turn("x") with { Containment = NativeLaneContainment.WorkspaceConfined };
        var error = Assert.Throws<InvalidOperationException>(() =>
            CodexNativeLaneRunner.BuildStartInfo("codex", turn, null, new NativeAgentOptions(), true, false));
        Assert.Equal(CodexNativeLaneRunner.ConfinementUnavailableReason, error.Message);

        var args = CodexNativeLaneRunner.BuildStartInfo("codex", turn, null, new NativeAgentOptions(), true, true).ArgumentList;
        Assert.Contains("mcp_servers={}", args);
        Assert.DoesNotContain("--dangerously-bypass-approvals-and-sandbox", args);
    }

    /// <summary>
    /// A single list is shared by every conversation id; LoadAsync returns a copy, so later appends
    /// don't change a list the runner already holds.
    /// </summary>
    private sealed class Sessions : IAgentSessionStore
    {
        public List<ChatMessage> Messages { get; } = [];

        public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default) => Task.FromResult(Messages.ToList());
        public Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default) { Messages.Add(message); return Task.CompletedTask; }
        public Task AppendRangeAsync(string conversationId, IReadOnlyList<ChatMessage> messages, CancellationToken ct = default) { Messages.AddRange(messages); return Task.CompletedTask; }
        public Task ClearAsync(string conversationId) { Messages.Clear(); return Task.CompletedTask; }
    }

    /// <summary>Only lane state is used by the runner; the other members are not reached.</summary>
    private sealed class Conversations : IConversationStore
    {
        /// <summary>
        /// GetStateAsync hands out a copy, and UpdateStateAsync merges keys into this dictionary,
        /// overwriting existing values and never removing any.
        /// </summary>
        public Dictionary<string, object?> State { get; } = [];

        public Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>(State));

        public Task UpdateStateAsync(string conversationId, IReadOnlyDictionary<string, object?> stateUpdates, CancellationToken ct = default)
        {
            foreach (var (key, value) in stateUpdates)
                State[key] = value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any call to these members throws, which fails the test.
        /// </summary>
        public Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ChatConversationInfo> GetOrCreateAsync(string conversationId, string title, Guid? profileId = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string?> GetLatestIdAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ChatConversationSearchResult>> SearchAsync(string query, int take = 50, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ChatTurnInfo> AppendUserTurnAsync(string conversationId, string userText, IReadOnlyList<TurnImageAttachment>? images = null, IReadOnlyList<TurnFileAttachment>? files = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ChatTurnInfo> AppendContinuationTurnAsync(string conversationId, string continuationPrompt, CancellationToken ct = default) => throw new NotSupportedException();
        public Task CompleteAssistantTurnAsync(Guid turnId, string? assistantText, Guid? profileId, TimeSpan duration, string? reasoningContent = null, CancellationToken ct = default, string? metadataJson = null) => throw new NotSupportedException();
        public Task DeleteAsync(string conversationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task RenameAsync(string conversationId, string title, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
