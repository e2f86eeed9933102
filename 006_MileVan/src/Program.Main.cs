/*
 * Runs the command-line program by handing each mode to the code that performs it. The parsed
 * options are checked in a fixed order, and the first mode that matches wins. The MCP server and
 * relay, task creation, --serve and the benchmark each run before the workspace host is built.
 * Lane listing, model listing and CLI install use the shared host's services, and then the REPL or
 * a single -p turn runs through a TurnRunner. UntilCancelledAsync gives each long-running mode a
 * token that Ctrl+C cancels. Exit codes are 0 on success, 1 on failure and 2 for bad usage.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MileVan;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Memory;
using MileVan.Hosting.Secrets;
using MileVan.Ui;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.TaskControl;
using SydeTor.LlmRouting.Configuration;

/// <summary>The start of the command-line program: each mode handed to the code that does it.</summary>
internal partial class Program
{
    /// <summary>Parses the command line, then runs the mode it names (the REPL when none is named).</summary>
    internal static async Task<int> Main(string[] args)
    {
        // A parse error wins over every other flag, so --help together with an unknown argument
        // still prints the error and exits 2.
        CliOptions cli = CliOptions.Parse(args);
        if (cli.Error is not null)
        {
            Console.Error.WriteLine(cli.Error);
            return 2;
        }
        if (cli.Help)
        {
            Console.WriteLine(CliOptions.HelpText);
            return 0;
        }
        if (cli.Version)
        {
            // The informational version is preferred and the assembly version is the fallback; if
            // both are null, the line printed is just "milevan ".
            Console.WriteLine("milevan " + (typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(Program).Assembly.GetName().Version?.ToString()));
            return 0;
        }

        MileVanDataPaths paths = new();
        // The path is made absolute and defaults to the current directory when --repo is absent;
        // the MCP server, --serve and the host all use this one value.
        string repo = Path.GetFullPath(cli.Repo ?? Environment.CurrentDirectory);
        if (cli.McpServer) return await UntilCancelledAsync(ct => MileVanMcpServer.RunAsync(paths, repo, ct)).ConfigureAwait(false);
        if (cli.McpHttpServer is not null) return await UntilCancelledAsync(ct => MileVanHttpMcpRelay.RunAsync(paths, cli.McpHttpServer, ct)).ConfigureAwait(false);
        // Only argument, invalid-operation and IO exceptions become a printed message with exit 1;
        // any other exception escapes Main.
        if (cli.PreviewTask || cli.CreateTask)
        {
            try
            {
                return await UntilCancelledAsync(ct => TaskCreationCommand.RunAsync(cli, paths, Console.Out, Console.Error, ct)).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
        if (cli.ServeTask is not null) return await UntilCancelledAsync(ct => ServeAsync(cli, paths, repo, ct)).ConfigureAwait(false);
        if (cli.BenchOpen is not null)
        {
            // Without --profile the benchmark gets Guid.Empty, and a value that does not parse
            // exits 2 before any work starts.
            Guid profile = Guid.Empty;
            if (cli.Profile is not null && !Guid.TryParse(cli.Profile, out profile))
            {
                Console.Error.WriteLine("--profile requires a GUID.");
                return 2;
            }
            try
            {
                return await UntilCancelledAsync(async ct =>
                {
                    // The benchmark result is written as one JSON line on standard output.
                    Console.WriteLine(JsonSerializer.Serialize(await SessionOpenBenchmark.RunAsync(paths, cli.BenchOpen, profile, ct).ConfigureAwait(false)));
                    return 0;
                }).ConfigureAwait(false);
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        // The host is created inside the try block and bound to await using afterwards, so
        // creation errors can be caught while the host is still disposed when Main returns.
        WorkspaceHost created;
        try
        {
            created = await WorkspaceHost.CreateAsync(HostOptions(cli, paths, repo)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is DirectoryNotFoundException or InvalidDataException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        await using WorkspaceHost host = created;
        IServiceProvider services = host.Services;
        if (cli.ListLanes)
        {
            CodingLaneSet? lanes = await ResolveLanesAsync(services).ConfigureAwait(false);
            if (lanes is null) return 1;
            if (lanes.Lanes.Count == 0) Console.WriteLine("No lanes configured.");
            // Lanes are listed in ascending priority, and the default lane is marked with * by a
            // case-insensitive name match. For example, lane "fast" with provider x, model y and
            // priority 2 prints "  fast         x/y  (priority 2)", with the name padded to 12
            // characters.
            foreach (CodingLane lane in lanes.Lanes.OrderBy(l => l.Priority))
            {
                string marker = string.Equals(lane.Name, lanes.DefaultLane, StringComparison.OrdinalIgnoreCase) ? "*" : " ";
                Console.WriteLine($"{marker} {lane.Name,-12} {lane.Provider}/{lane.Model}  (priority {lane.Priority})");
            }
            return 0;
        }
        if (cli.ListModels)
        {
            return await UntilCancelledAsync(async ct =>
            {
                await ModelLister.PrintAsync(services.GetRequiredService<ILlmProviderRegistry>(), ct).ConfigureAwait(false);
                return 0;
            }).ConfigureAwait(false);
        }
        if (cli.InstallCli is not null)
        {
            try
            {
                // The installer's true result becomes exit 0 and false becomes exit 1.
                return await Repl.RunCliInstallAsync(services.GetRequiredService<SubscriptionCliInstaller>(), cli.InstallCli).ConfigureAwait(false) ? 0 : 1;
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        ICodingTurnOrchestrator orchestrator = services.GetRequiredService<ICodingTurnOrchestrator>();
        // An unknown --lane is refused with exit 2 before the runner is built.
        if (cli.Lane is not null && orchestrator.ResolveLane(cli.Lane) is null)
        {
            Console.Error.WriteLine($"Unknown lane '{cli.Lane}'. Use --list-lanes to list lanes.");
            return 2;
        }
        // When --permission-mode is not given, the text "auto" is parsed.
        CodingPermissionPolicy.TryParse(cli.PermissionMode ?? "auto", out CodingPermissionMode mode);
        // The third argument is false with --no-hand-off and null otherwise.
        TurnRunner runner = new(
            orchestrator,
            new ConsoleRenderer(new RendererOptions { Json = cli.Json, ShowThinking = cli.ShowThinking, Quiet = cli.PromptMode }),
            cli.NoHandOff ? false : null,
            services.GetService<SecretIntake>())
        {
            // Optional services come from GetService and may be null; the runner receives them as
            // they are.
            MemoryTurns = services.GetService<MileVanMemoryTurns>(),
            MemoryCapture = services.GetService<MileVanMemoryCapture>(),
            Temporary = cli.Temporary,
            Decisions = services.GetService<DecisionSessionCoordinator>(),
            Sessions = services.GetService<WorkspaceSessionCatalog>(),
            RepositoryRoot = host.RepositoryRoot,
            Agents = services.GetService<MileVanAgentHost>(),
            Services = services,
            Checkpoints = services.GetService<TurnCheckpointService>(),
            MaxIterations = cli.MaxTurns,
            PermissionMode = mode,
            PlanMode = cli.Plan,
            ModelOverride = cli.Model,
        };
        // The runner is disposed when this block is left, whether the REPL or the -p path returns.
        using (runner)
        {
            string? resumed = await ResumedSessionAsync(cli, runner.Sessions, host.RepositoryRoot).ConfigureAwait(false);
            // A -c or -r that names no session exits 1; ResumedSessionAsync has already printed
            // the reason.
            if ((cli.Continue || cli.Resume is not null) && resumed is null) return 1;
            if (!cli.PromptMode)
            {
                Repl repl = new(orchestrator, runner, services.GetRequiredService<ILlmApiKeyProvider>(), services.GetRequiredService<ILlmProviderRegistry>(),
                    host.RepositoryRoot, cli.Lane, host.LaneOptions.DefaultLane, services.GetService<SecretIntake>(), services.GetService<PasswordCsvImporter>())
                {
                    InitialConversationId = resumed,
                    Services = services,
                    DataPaths = paths,
                };
                // Without -p the REPL starts in the resumed conversation, if there is one, and a
                // false result becomes exit 1.
                return await repl.RunAsync().ConfigureAwait(false) ? 0 : 1;
            }

            // The prompt comes from -p, or else from all of standard input read to its end; a
            // prompt that is blank or only whitespace exits 2.
            string? prompt = cli.Prompt ?? await Console.In.ReadToEndAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(prompt))
            {
                Console.Error.WriteLine("The prompt is empty. Give it after -p or on standard input.");
                return 2;
            }
            // A new conversation id is a GUID in the "N" format, which is 32 hex digits without
            // hyphens.
            string conversationId = resumed ?? Guid.NewGuid().ToString("N");
            try
            {
                return await UntilCancelledAsync(async ct =>
                {
                    // A saved session is required only when resuming, so a fresh id can be
                    // selected. The host's repository root ties the selection to this project.
                    await runner.SelectTaskAsync(conversationId, ct, requireSaved: resumed is not null, projectRootProof: host.RepositoryRoot).ConfigureAwait(false);
                    TurnOutcome outcome = await runner.RunAsync(conversationId, prompt, cli.Lane, ct, explicitLane: cli.Lane is not null).ConfigureAwait(false);
                    // Only a completed turn gives exit 0.
                    return outcome == TurnOutcome.Completed ? 0 : 1;
                }).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TaskOwnedElsewhereException or TaskRecoveryRequiredException or SydeTor.Coding.Agents.TaskWorktreeUnavailableException)
            {
                // Tasks owned by another process, tasks that need recovery and unavailable
                // worktrees are reported and exit 1.
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }

    /// <summary>Runs <paramref name="run"/> with a token that Ctrl+C cancels (the process itself is not ended by it).</summary>
    private static async Task<int> UntilCancelledAsync(Func<CancellationToken, Task<int>> run)
    {
        using CancellationTokenSource stop = new();
        // Setting e.Cancel keeps the process running, so Ctrl+C only cancels the token and the
        // mode can finish its own cleanup.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            return await run(stop.Token).ConfigureAwait(false);
        }
        finally
        {
            // The handler is removed before the token source is disposed; otherwise a later Ctrl+C
            // would call Cancel on a disposed source.
            Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>The host as 008 composes it for <paramref name="repo"/>: the profile's configuration with this run's overrides,
    /// console brokers (host permission prompts approved with --yes or -p), and --append-system-prompt added to the instructions.</summary>
    private static MileVanHostOptions HostOptions(CliOptions cli, MileVanDataPaths paths, string repo) => new()
    {
        RepositoryRoot = repo,
        DataPaths = paths,
        Configuration = MileVanHostComposer.BuildConfiguration(paths, BuildConfigOverrides(repo, paths, cli.ContextEngine)),
        PermissionBroker = new ConsolePermissionBroker(autoApprove: cli.Yes || cli.PromptMode),
        UserQuestionBroker = new ConsoleUserQuestionBroker(nonInteractive: cli.PromptMode, promptToStderr: cli.PromptMode || cli.Json),
        ConfigureServices = services =>
        {
            services.AddSingleton<IHostLifetime, NoopHostLifetime>();
            // PostConfigure runs after the profile's own configuration, so it sees the configured
            // instructions. If they are blank, the appended prompt replaces them; otherwise they
            // are trimmed and joined with a newline. For example, "Be brief.  " plus "Use tabs."
            // becomes "Be brief." and "Use tabs." on two lines.
            if (!string.IsNullOrWhiteSpace(cli.AppendSystemPrompt))
                services.PostConfigure<CodingOptions>(o => o.AdditionalInstructions = string.IsNullOrWhiteSpace(o.AdditionalInstructions)
                    ? cli.AppendSystemPrompt
                    : o.AdditionalInstructions.Trim() + Environment.NewLine + cli.AppendSystemPrompt);
        },
    };

    /// <summary>The session -c (the repository's most recent) or -r (an id or unique id prefix) names; null, with the reason
    /// printed, when it names none, and null without either flag.</summary>
    private static async Task<string?> ResumedSessionAsync(CliOptions cli, WorkspaceSessionCatalog? sessions, string repo)
    {
        // Without -c or -r this returns null and prints nothing.
        if (!cli.Continue && cli.Resume is null) return null;
        // With no session catalog the list is empty, so -c or -r then reports that no session was
        // found.
        IReadOnlyList<WorkspaceSessionInfo> saved = sessions is null ? [] : await sessions.ListAsync(repo).ConfigureAwait(false);
        if (cli.Continue)
        {
            // -c considers only sessions without a parent and picks the one with the latest
            // activity; MaxBy over an empty sequence gives null.
            WorkspaceSessionInfo? latest = saved.Where(s => s.ParentSessionId is null).MaxBy(s => s.LastActivityUtc);
            if (latest is null) Console.Error.WriteLine("No saved session of this repository to continue.");
            return latest?.Id;
        }
        // -r matches a case-insensitive id prefix, and a full id matches itself. For example, with
        // saved ids ab12… and ab34…, "-r ab" finds two sessions and returns null, while "-r ab1"
        // selects one.
        List<WorkspaceSessionInfo> matches = saved.Where(s => s.Id.StartsWith(cli.Resume!, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count != 1)
            Console.Error.WriteLine(matches.Count == 0 ? $"No session '{cli.Resume}'." : $"'{cli.Resume}' matches {matches.Count} sessions; give more of the id.");
        return matches.Count == 1 ? matches[0].Id : null;
    }

    /// <summary>--serve: the saved task's owner opened in the checkout and its controls served to authenticated local
    /// clients until Ctrl+C, SIGTERM or the console command shutdown; closing drains its work and releases the owner.</summary>
    private static async Task<int> ServeAsync(CliOptions cli, MileVanDataPaths paths, string checkout, CancellationToken ct)
    {
        try
        {
            // The host is built with ct, so a cancellation during start-up ends in the
            // OperationCanceledException handler and gives exit 0.
            await using WorkspaceHost host = await WorkspaceHost.CreateAsync(HostOptions(cli, paths, checkout), ct: ct).ConfigureAwait(false);
            await using ConversationRunner runner = host.OpenSession(cli.ServeTask!);
            // The session is opened, then task control is started on it, then the server is
            // started over that control; await using disposes them in reverse order: server,
            // runner, host.
            ConversationRunner.OwnedTaskControl control = await runner.StartTaskControlAsync(host.RepositoryRoot, ct).ConfigureAwait(false);
            await using LocalTaskControlServer server = new(control, HeadlessTaskHost.DiscoveryDirectory, NullLogger.Instance);
            await server.StartAsync().ConfigureAwait(false);
            Console.WriteLine($"Serving task {cli.ServeTask} in {host.RepositoryRoot}. Ctrl+C or shutdown stops it.");
            // Ends on Ctrl+C, SIGTERM or the console command shutdown; when standard input closes, Ctrl+C or SIGTERM alone
            // ends it. The line is read off this thread (Console.In reads synchronously), so a signal ends the wait.
            TaskCompletionSource terminated = new();
            using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; terminated.TrySetResult(); });
            // Task.Run keeps the blocking read off this thread, so a signal can end the wait while
            // a line is still pending.
            Task<string?> read = Task.Run(Console.ReadLine);
            // This completes when ct is cancelled or SIGTERM arrives. WhenAny returns the finished
            // task rather than throwing, so the cancelled delay never raises an exception here.
            Task cancelled = Task.WhenAny(Task.Delay(Timeout.Infinite, ct), terminated.Task);
            // The loop reads again after each line that is not "shutdown", compared after trimming
            // and case-sensitively. It stops when cancellation or SIGTERM wins the race, when
            // standard input closes, or when shutdown is typed.
            while (await Task.WhenAny(read, cancelled).ConfigureAwait(false) == read && await read.ConfigureAwait(false) is { } typed && typed.Trim() != "shutdown")
                read = Task.Run(Console.ReadLine);
            // When standard input has closed (the read returns null), the method waits for Ctrl+C
            // or SIGTERM instead of returning at once.
            if (read.IsCompletedSuccessfully && read.Result is null) await cancelled.ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of ct itself counts as a normal stop with exit 0.
            return 0;
        }
        catch (Exception exception) when (exception is TaskOwnedElsewhereException or TaskControlConflictException or TaskRecoveryRequiredException
            or DirectoryNotFoundException or InvalidDataException)
        {
            // Ownership, control, recovery, missing directory and invalid data errors are printed
            // and exit 1.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
}
