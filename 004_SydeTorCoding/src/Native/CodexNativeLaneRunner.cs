/*
 * Runs one Codex CLI turn as a child process. It builds the arguments and environment, writes the
 * composed prompt to stdin, reads JSONL events from stdout, and turns each event into lane events
 * and transcript messages. A background pump writes these events into an unbounded channel, which
 * RunAsync drains and yields. Once the channel completes, RunAsync awaits the pump's exit code and
 * yields one closing TurnCompleted. A single ParseState per turn carries the thread id, last
 * message, error and tool start times across HandleEvent calls, and a new thread id is saved as
 * conversation state so a later turn can resume it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;
using SydeTor.Abstractions.Processes;
using SydeTor.LlmRouting.ProviderPacks;
using SydeTor.LlmRouting.Services;
using SydeTor.Secrets;
using A = SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Native;

// ============================================================================
// Native-agent lane
//
// Drives the `codex` CLI in headless mode (`codex exec --json`). The CLI brings
// its own agent loop and its own headless auth, so the lane launches it with a
// prompt, parses the emitted JSONL event stream into `TurnEvent`s, persists the
// transcript, and captures the provider's thread id (for `codex exec resume`)
// as lane state.
// ============================================================================

public sealed class CodexNativeLaneRunner(
	IConversationStore conversations,
	IAgentSessionStore sessions,
	IOptions<CodingOptions> coding,
	ILogger<CodexNativeLaneRunner> logger,
	ISecretVault? vault = null,
	HostToolBridgeBroker? hostTools = null) : INativeLaneRunner
{
	/// <summary>
	/// Supports matches this id case-insensitively, and it is also stamped on TurnStarted and usage
	/// events.
	/// </summary>
	public const string ProviderId = "CodexNative";

	/// <summary>The lane-state key under which the provider's thread id resides.</summary>
	public const string ThreadStateKey = "codex.threadId";

	// Canonical tool names so the permission/rule machinery can match this lane's
	// shell, file, MCP, and web tool calls.
	public const string CommandToolName = "codex.command";
	public const string FileChangeToolName = "codex.file_change";
	public const string McpToolName = "codex.mcp_tool";
	public const string WebSearchToolName = "codex.web_search";
	/// <summary>
	/// Constant interpolation lets this message name the two flag constants declared just below it.
	/// </summary>
	public const string ConfinementUnavailableReason
		= $"Codex was not started: confined execution requires a successful CLI help probe "
		+ $"advertising both {IgnoreUserConfigFlag} and {IgnoreRulesFlag}. Install a CLI with "
		+ "those boundaries or use an admitted non-native lane.";
	public const string IgnoreUserConfigFlag = "--ignore-user-config";
	public const string IgnoreRulesFlag = "--ignore-rules";
	/// <summary>
	/// Passed through -c in every confined lane, and in unconfined lanes unless
	/// AllowCodexAppConnectors is set.
	/// </summary>
	public const string AppConnectorsOff = "features.apps=false";
	/// <summary>
	/// Added only for confined lanes when the target is Windows.
	/// </summary>
	public const string WindowsSandboxOverride = "windows.sandbox='unelevated'";

	/// <summary>Test seam: the executable the lane launches, or <c>null</c> when codex is not installed.</summary>
	internal Func<string?> ExecutableResolver { get; init; } = ResolveExecutable;

	/// <summary>Test seam: the process launch the lane uses.</summary>
	internal Func<ProcessStartInfo, IChildProcess?> ProcessStarter { get; init; }
		= ChildProcessLauncher.Start;

	public bool Supports(CodingLane lane) =>
		string.Equals(lane.Provider, ProviderId, StringComparison.OrdinalIgnoreCase);

	public string? ModelCatalogProvider => "CodexCli";

	/// <summary>
	/// Only WorkspaceConfined needs the help probe; any other containment returns true without
	/// resolving the executable.
	/// </summary>
	public bool SupportsContainment(NativeLaneContainment containment) =>
		containment is not NativeLaneContainment.WorkspaceConfined
		|| ExecutableResolver() is { } executable && HasRequiredConfinementCapabilities(executable);

	/// <summary>
	/// Both probes must pass; if either fails, BuildStartInfo throws for a confined lane.
	/// </summary>
	internal static bool HasRequiredConfinementCapabilities(string executable) =>
		NativeCliCapabilities.Supports(executable, IgnoreUserConfigFlag, "exec", "--help")
		&& NativeCliCapabilities.Supports(executable, IgnoreRulesFlag, "exec", "--help");

	public async IAsyncEnumerable<TurnEvent> RunAsync(
		NativeLaneTurn turn, [EnumeratorCancellation] CancellationToken ct = default)
	{
		var options = coding.Value;
		var turnId = turn.TurnId ?? Guid.NewGuid().ToString("N");
		// The count of already-saved session messages tells the prompt builder how much history
		// exists, and it is the starting offset handed to FlushAsync, which returns the updated
		// count after each event.
		var persistedCount = (await sessions.LoadAsync(turn.ConversationId, ct).ConfigureAwait(false)).Count;

		// Yielded before the CLI is resolved or launched, so consumers see the turn begin even if
		// a later step throws.
		yield return new TurnStarted(turnId, ProviderId, turn.Lane.Model);

		var userMessage = new A.ChatMessage(A.ChatRole.User,
			await NativeLaneSupport.ComposeTurnPartsAsync(conversations, turn).ConfigureAwait(false));

		// A non-null thread id marks a resumed Codex thread: it selects the follow-up prompt form
		// and adds "resume <id>" to the arguments.
		string? threadId = await NativeLaneSupport.ReadStateAsync(
			conversations, turn.ConversationId, ThreadStateKey, ct).ConfigureAwait(false);

		var prompt = await NativeLaneSupport.BuildAgentPromptAsync(
			conversations, turn, options.NativeAgents, PromptKind.Codex,
			threadId is not null, persistedCount, AgentRuntimeCatalog.GetTaskFollowUpHead(AgentInstructionKeys.CodexTaskFollowUp)).ConfigureAwait(false);

		// Stream prompt through stdin.
		turn = turn with { Messages = [], NewMessageCount = 0 };

		// Resolution comes after the prompt is built, so a missing CLI throws out of the iterator
		// after TurnStarted was already yielded.
		var executable = ExecutableResolver() ?? throw new InvalidOperationException(
			"Codex was not found on PATH. Install the codex CLI or choose a provider whose CLI is installed.");
		// One probe result serves both flags because HasRequiredConfinementCapabilities checks
		// them together; BuildStartInfo throws for a confined lane when it is false.
		var confinementSupported = HasRequiredConfinementCapabilities(executable);
		var psi = BuildStartInfo(
			executable, turn, threadId,
			options.NativeAgents,
			confinementSupported,
			confinementSupported,
			OperatingSystem.IsWindows(),
			hostTools?.GetEndpoint());
		// Set after BuildStartInfo has built the environment, so this value overrides any
		// inherited one.
		psi.Environment[NativeLaneSupport.AgentSurfaceEnvironmentVariable]
			= nameof(TurnStartingEvent.AgentSurfaceKind.Code);
		if (!string.IsNullOrWhiteSpace(turn.TaskRunId))
			psi.Environment[NativeLaneSupport.TaskRunIdEnvironmentVariable] = turn.TaskRunId;
		// Computed the same way as in BuildStartInfo; it decides how the HTTP environment is
		// prepared and whether the reach notice is sent.
		var confined = turn.EffectiveContainment(options.NativeAgents) is NativeLaneContainment.WorkspaceConfined;

		// Unbounded, so TryWrite calls from the stderr callback and the prep notices never fail
		// for lack of capacity.
		var channel = Channel.CreateUnbounded<TurnEvent>();

		// Stderr is kept (up to 64 KiB) as evidence for a failed exit.
		var capturedStderr = new StringBuilder();

		var state = new ParseState();
		// The transcript starts with the user message, and FlushAsync persists entries from
		// persistedCount onward.
		var transcript = new List<A.ChatMessage> { userMessage };

		// Example: caller token None with an external token set makes the pump use the external
		// token; two live tokens get a linked source; an external token of None leaves the
		// caller's token in place.
		var pumpCt = ct;
		CancellationTokenSource? linkedCts = null;
		// The pump watches both the caller's token and the turn's external token. A linked source
		// is needed only when both can fire; otherwise the caller's token stays, unless it is None.
		if (turn.ExternalCancellation is { } external && !ReferenceEquals(pumpCt, external))
		{
			if (!external.Equals(CancellationToken.None) && !pumpCt.Equals(CancellationToken.None))
			{
				linkedCts = CancellationTokenSource.CreateLinkedTokenSource(pumpCt, external);
				pumpCt = linkedCts.Token;
			}
			else if (pumpCt.Equals(CancellationToken.None))
			{
				pumpCt = external;
			}
		}

		// Everything in the pump runs inside a try that owns every disposable it
		// creates — `finally` is the leak boundary for the process, the cancellation
		// hook, and the channel, so cancelling mid-turn cannot leak the Codex child.
		async Task<int> PumpAsync()
		{
			// Declared outside the try so the finally can dispose whatever was created before a
			// failure.
			IChildProcess? process = null;
			Process? diagnosticsProcess = null;
			ChildProcessLifetimeContainment? processContainment = null;
			try
			{
				// Runs before launch because it edits psi; its notices reach the consumer ahead of
				// any CLI output.
				foreach (var notice in await NativeLaneSupport.PrepareHttpEnvironmentAsync(
					psi, options.NativeAgents, confined, vault, pumpCt).ConfigureAwait(false))
					channel.Writer.TryWrite(new CodingLaneNotice(turnId, turn.Lane.Name, notice, null));

				process = ProcessStarter(NativeLaneSupport.ForLaunch(psi))
					?? throw new InvalidOperationException("The Codex process did not start.");
				// When no diagnostics process is available, no lifetime containment is attached.
				diagnosticsProcess = process.AttachDiagnosticsProcess();
				processContainment = diagnosticsProcess is null ? null
					: ChildProcessLifetimeContainment.Attach(
						diagnosticsProcess,
						NativeLaneSupport.WorkloadKey(turn.RepositoryRoot, turn.ConversationId),
						logger);
				// One registration feeds both the capture buffer and the MCP diagnostic notices.
				process.ErrorLineReceived += line =>
				{
					// A null line marks the end of stderr.
					if (line is null) return;
					// The cap is checked before appending, so the final line can push the buffer
					// past 64 KiB by up to one line's length.
					if (capturedStderr.Length < 64 * 1024) capturedStderr.AppendLine(line);
					if (NativeLaneSupport.IsMcpDiagnostic(line))
						channel.Writer.TryWrite(new CodingLaneNotice(
							turnId, turn.Lane.Name,
							NativeLaneSupport.DiagnosticNotice("Codex: ", line, 400), null));
				};
				// The reach notice is sent only for unconfined lanes, because a confined lane
				// passes mcp_servers={} and turns off app connectors.
				if (!confined
					&& NativeLaneSupport.DescribeCodexReach(
						options.NativeAgents.McpServer,
						options.NativeAgents.ExternalMcpServers,
						turn.RepositoryRoot,
						options.NativeAgents.AllowCodexAppConnectors) is { } reach)
					channel.Writer.TryWrite(new CodingLaneNotice(
						turnId, turn.Lane.Name, reach, null));
				// Error reading starts only after the handler is attached, so no stderr line is
				// missed.
				process.BeginErrorReadLine();

				try
				{
					// The whole prompt is written and stdin is closed so Codex sees end of input,
					// which matches the trailing "-" argument.
					await process.StandardInput.WriteAsync(prompt).ConfigureAwait(false);
					process.StandardInput.Close();
				}
				catch (IOException ex)
				{
					// An IOException means the child already closed the pipe; the turn goes on,
					// and its outcome comes from stdout and the exit code.
					logger.LogDebug(ex, "Codex closed stdin early.");
				}

				// Cancellation kills the whole process tree from here on; the registration is
				// disposed when the pump leaves the try.
				using var prunerRegistration = pumpCt.Register(KillTree);

				// ReadLineAsync returns null at end of stream, which ends the loop.
				while (await process.StandardOutput.ReadLineAsync(pumpCt).ConfigureAwait(false) is { } line)
				{
					if (string.IsNullOrWhiteSpace(line)) continue;

					JsonObject? evt;
					// Malformed JSON throws and a non-object root returns null; both kinds of line
					// are logged and skipped.
					try { evt = ParseEvent(line); }
					catch (JsonException) { evt = null; }

					if (evt is null)
					{
						logger.LogDebug("Codex emitted a non-JSON line: {Line}", NativeLaneSupport.Truncate(line, 200));
						continue;
					}

					// The previous thread id is captured so a thread.started event that changes it
					// can be detected after HandleEvent.
					var capturedThreadId = state.ThreadId;
					// Each line gets its own pending channel: HandleEvent writes into it
					// synchronously, and its events are forwarded only after the transcript is
					// flushed, so persisted state is never behind what consumers have seen.
					var pending = Channel.CreateUnbounded<TurnEvent>();

					HandleEvent(evt, turnId, pending.Writer, transcript, state);

					persistedCount = await NativeLaneSupport.FlushAsync(sessions, turn.ConversationId, transcript, persistedCount, pumpCt).ConfigureAwait(false);

					while (pending.Reader.TryRead(out var pendingEvent))
						await channel.Writer.WriteAsync(pendingEvent, pumpCt).ConfigureAwait(false);

					// Saved with CancellationToken.None so a cancellation cannot lose a thread id
					// that the CLI has already reported.
					if (state.ThreadId is { } newThread && newThread != capturedThreadId)
						await NativeLaneSupport.WriteStateAsync(
							conversations, logger, turn.ConversationId, ThreadStateKey, newThread, CancellationToken.None).ConfigureAwait(false);
				}

				// Not cancellable, since stdout has already reached end of stream and the exit
				// code is needed for the final outcome.
				await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
				return process.ExitCode;
			}
			catch (OperationCanceledException) when (pumpCt.IsCancellationRequested)
			{
				// The tree is killed here too, for a cancellation that surfaces before the
				// registration above exists.
				KillTree();
				throw;
			}
			finally
			{
				// Containment, diagnostics handle and process are disposed in the reverse order of
				// their creation.
				processContainment?.Dispose();
				diagnosticsProcess?.Dispose();
				process?.Dispose();
				// Completing the writer ends ReadAllAsync in RunAsync; any exception from the pump
				// then surfaces when pumpTask is awaited.
				channel.Writer.TryComplete();
			}

			void KillTree()
			{
				// Kill(true) also ends descendant processes; any exception, such as one from an
				// already exited process, is ignored.
				try { process?.Kill(true); }
				catch { /* already exited */ }
			}
		}

		// Started without awaiting, so the pump runs while the loop below drains the channel.
		var pumpTask = PumpAsync();

		// Reads until the pump completes the writer; if pumpCt is cancelled first, ReadAllAsync
		// throws.
		await foreach (var evt in channel.Reader.ReadAllAsync(pumpCt).ConfigureAwait(false))
			yield return evt;

		int exit;
		try
		{
			// Rethrows any exception from the pump, including the rethrown cancellation.
			exit = await pumpTask.ConfigureAwait(false);
		}
		finally
		{
			// The linked source is disposed only after the pump has finished using its token.
			linkedCts?.Dispose();
		}

		if (turn.IsCancellationRequested)
		{
			yield return new TurnCompleted(turnId, Aborted: true);
			yield break;
		}

		// Order of outcomes: an error event reported by Codex comes first; a nonzero exit counts
		// as an error only when no turn.completed was seen; anything else is success. Example:
		// exit 1 with no turn.completed and last message "x" classifies "x\n1\n<stderr>", while
		// remediation uses only "1\n<stderr>".
		if (state.Error is not null)
			yield return new TurnCompleted(
				turnId,
				Error: state.Error,
				ErrorMessage: state.LastMessage,
				Category: state.FailureCategory,
				Retryability: state.FailureCategory is null ? null : NativeLaneSupport.RetryabilityFor(state.FailureCategory.Value),
				Remediation: NativeLaneSupport.Remediation(state.FailureCategory));
		else if (exit != 0 && !state.TurnCompleted)
			yield return new TurnCompleted(
				turnId,
				Error: $"Codex exited with status {exit}.",
				ErrorMessage: NativeLaneSupport.Truncate(capturedStderr.ToString(), 2000),
				Category: NativeLaneSupport.ClassifyCliFailure(
					$"{exit}\n{capturedStderr}" is var detail && string.IsNullOrWhiteSpace(state.LastMessage)
						? detail
						: $"{state.LastMessage}\n{detail}"),
				Retryability: A.LlmFailureRetryability.NotRetryable,
				Remediation: NativeLaneSupport.Remediation(
					NativeLaneSupport.ClassifyCliFailure($"{exit}\n{capturedStderr}")));
		else
			yield return new TurnCompleted(turnId);
	}

	internal static JsonObject? ParseEvent(string line)
	{
		// The document is disposed on return, so ToJsonNode builds nodes that do not depend on it.
		using var document = JsonDocument.Parse(line);
		return ToJsonNode(document.RootElement) as JsonObject;
	}

	/// <summary>
	/// Folds one parsed event into lane events and transcript. Unknown event and
	/// tool shapes are ignored rather than guessed; <see cref="ParseState.Error"/>
	/// and <see cref="ParseState.LastMessage"/> capture terminal failures.
	/// </summary>
	internal static void HandleEvent(
		JsonObject evt,
		string turnId,
		ChannelWriter<TurnEvent> writer,
		List<A.ChatMessage> transcript,
		ParseState state)
	{
		// Events with any other type are ignored. A later error event overwrites an earlier one,
		// along with its category.
		switch ((string?)evt["type"])
		{
			case "thread.started":
				// An empty thread id is ignored, which keeps any id stored earlier.
				if ((string?)evt["thread_id"] is { Length: > 0 } inc)
					state.ThreadId = inc;
				break;

			case "turn.completed":
				state.TurnCompleted = true;
				// The model passed here is ParseState's default "codex", because nothing in this
				// handler sets it.
				if (evt["usage"] is JsonObject usage)
					writer.TryWrite(NativeLaneSupport.Usage(turnId, ProviderId, state.Model, usage));
				break;

			case "turn.failed":
				state.Error = (string?)evt["error"]?["message"] ?? "Codex reported that the turn failed.";
				state.FailureCategory = NativeLaneSupport.ClassifyCliFailure(state.Error);
				break;

			case "error":
				state.Error = (string?)evt["message"] ?? "Codex reported an error.";
				state.FailureCategory = NativeLaneSupport.ClassifyCliFailure(state.Error);
				break;

			case "item.started":
				if (evt["item"] is JsonObject startedItem)
					HandleItemStarted(startedItem, turnId, writer, transcript, state);
				break;

			case "item.completed":
				if (evt["item"] is JsonObject item)
					HandleItemCompleted(item, turnId, writer, transcript, state);
				break;
		}
	}

	private static void HandleItemStarted(
		JsonObject item, string turnId, ChannelWriter<TurnEvent> writer,
		List<A.ChatMessage> transcript, ParseState state)
	{
		// A generated id cannot match a later completion, which then records its own start.
		var itemId = (string?)item["id"] ?? Guid.NewGuid().ToString("N");
		var (name, input) = DescribeTool(item);
		// Items that are not tools, such as agent messages and reasoning, produce nothing when
		// they start.
		if (name is null) return;

		// The start time keyed by item id is used later to compute the ToolCallCompleted duration.
		state.Started[itemId] = DateTime.UtcNow;
		transcript.Add(new A.ChatMessage(
			A.ChatRole.Assistant,
			[new A.ToolUsePart(itemId, name, input)]));
		// The event gets a deep clone, so its input stays separate from the JsonObject held in the
		// transcript part.
		writer.TryWrite(new ToolCallStarted(
			turnId, itemId, name, (JsonObject)input.DeepClone())
			{ SideEffect = NativeToolSideEffects.Codex(name, input) });
	}

	private static void HandleItemCompleted(
		JsonObject item, string turnId, ChannelWriter<TurnEvent> writer,
		List<A.ChatMessage> transcript, ParseState state)
	{
		var itemId = (string?)item["id"] ?? Guid.NewGuid().ToString("N");

		switch ((string?)item["type"])
		{
			case "agent_message":
			{
				var text = (string?)item["text"] ?? "";
				// Empty messages are skipped entirely, so they never replace LastMessage.
				if (text.Length == 0) break;

				// LastMessage becomes ErrorMessage in the final TurnCompleted when an error is
				// recorded, and feeds the failure classification for a nonzero exit.
				state.LastMessage = text;
				transcript.Add(A.ChatMessage.Text(A.ChatRole.Assistant, text));
				// The transcript keeps the exact message; only the live echo is
				// terminated so consecutive messages never fuse into one line.
				writer.TryWrite(new TextChunk(turnId, text.EndsWith('\n') ? text : text + "\n"));
				break;
			}

			case "reasoning":
			{
				var text = (string?)item["text"] ?? "";
				if (text.Length > 0)
					writer.TryWrite(new ReasoningChunk(turnId, text));
				break;
			}

			case "error":
				state.Error = (string?)item["message"] ?? "Codex reported an error.";
				state.FailureCategory = NativeLaneSupport.ClassifyCliFailure(state.Error);
				break;

			default:
				var describedItem = DescribeTool(item);
				// DescribeTool always returns a non-null input, so only the name test can cause
				// the break.
				if (describedItem.Name is not { } name || describedItem.Input is not { } input)
					break;

				// A tool may arrive without a prior started event (command_execution
				// often completes in one event): synthesize the start first so the
				// call/result pair is always whole.
				if (!state.Started.TryGetValue(itemId, out var started))
				{
					started = DateTime.UtcNow;
					transcript.Add(new A.ChatMessage(
						A.ChatRole.Assistant,
						[new A.ToolUsePart(itemId, name, input)]));
					writer.TryWrite(new ToolCallStarted(
						turnId, itemId, name, (JsonObject)input.DeepClone())
						{ SideEffect = NativeToolSideEffects.Codex(name, input) });
				}

				// The result is described from the completed item, which carries status, exit
				// code, output or MCP result.
				var described = DescribeResult(item);

				transcript.Add(new A.ChatMessage(
					A.ChatRole.Tool,
					[new A.ToolResultPart(itemId, described.Content, described.IsError)]));
				// The duration runs from the recorded start, or from the start synthesized just
				// above, which gives a duration close to zero.
				writer.TryWrite(new ToolCallCompleted(
						turnId, itemId, name, described.Content, described.IsError,
						DateTime.UtcNow - started)
						{ SideEffect = NativeToolSideEffects.Codex(name, input) });
				break;
		}
	}

	/// <summary>Maps a codex tool item to its canonical tool name and input.</summary>
	private static (string? Name, JsonObject Input) DescribeTool(JsonObject item) => item["type"]?.GetValue<string>() switch
	{
		"command_execution" => (CommandToolName,
			new JsonObject { ["command"] = (string?)item["command"] }),
		"file_change" => (FileChangeToolName,
			new JsonObject { ["changes"] = item["changes"]?.DeepClone() }),
		"mcp_tool_call" => (McpToolName,
			new JsonObject
		{
			["server"] = (string?)item["server"],
			["tool"] = (string?)item["tool"],
			["arguments"] = item["arguments"]?.DeepClone()
		}),
		"web_search" => (WebSearchToolName,
			new JsonObject { ["query"] = (string?)item["query"] }),
		_ => (null, new JsonObject())
	};

	/// <summary>
	/// Maps a codex item's outcome to receipt text and error flag. Command
	/// receipts preserve exit code and aggregated output; status alone
	/// ("failed") never stands in for either.
	/// </summary>
	private static (string Content, bool IsError) DescribeResult(JsonObject item)
	{
		var status = (string?)item["status"] ?? "";
		// Status is compared case-insensitively, and a missing status counts as not failed.
		var failed = status.Equals("failed", StringComparison.OrdinalIgnoreCase);

		switch ((string?)item["type"])
		{
			case "command_execution":
				var exitCode = (int?)item["exit_code"];
				var output = (string?)item["aggregated_output"] ?? "";
				var receipt = new JsonObject
				{
					["exitCode"] = exitCode,
					["output"] = output
				}.ToJsonString();
				// Example: status "completed" with exit_code 2 is an error; status "failed" with
				// no exit_code is also an error and its receipt shows exitCode null.
				return (receipt, failed || (exitCode is { } n && n != 0));
			case "mcp_tool_call":
				var result = NativeLaneSupport.SanitizeReceipt(item["result"])?.ToJsonString();
				// The fallback order is the sanitized result, then the sanitized error, then the
				// raw status string.
				result ??= NativeLaneSupport.SanitizeReceipt(item["error"])?.ToJsonString() ?? status;
				return (result, failed || item["error"] is not null);
			default:
				// Other tool kinds, such as file_change and web_search, use the whole item JSON as
				// content.
				return (item.ToJsonString(), failed);
		}
	}

	/// <summary>
	/// Discovery through the typed PATH candidate list, excluding desktop-app
	/// packages; any failure yields <c>null</c>.
	/// </summary>
	internal static string? ResolveExecutable()
	{
		// Any exception during discovery returns null, which RunAsync reports as Codex not found
		// on PATH.
		try
		{
			return NativeCliCapabilities.ResolveExecutable(
				SubscriptionCliDiscovery
					.ResolveExecutableCandidates("CodexCli")
					.Where(path => !SubscriptionCliDiscovery.IsProtectedDesktopPackageCli(path))
					.Select(path => CodexCliLaunchPath.Resolve(path) ?? path));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Builds the non-interactive process. A confined lane gets the workspace
	/// sandbox policy; otherwise app connectors are removed unless explicitly
	/// admitted. The prompt goes through stdin (the trailing <c>-</c>).
	/// </summary>
	internal static ProcessStartInfo BuildStartInfo(
		string executable,
		NativeLaneTurn turn,
		string? threadId,
		NativeAgentOptions native,
		bool ignoreUserConfigSupported = false,
		bool ignoreRulesSupported = false,
		bool? windows = null,
		string? hostToolsEndpoint = null)
	{
		// -C sets the repository root as the CLI's working root, and --skip-git-repo-check lets it
		// run outside a git repository.
		var args = new List<string>
		{
			"exec", "--json", "--skip-git-repo-check", "-C", turn.RepositoryRoot
		};
		var confined = turn.EffectiveContainment(native)
			is NativeLaneContainment.WorkspaceConfined;

		if (confined)
		{
			// Confinement without both flags fails the launch instead of running with user config
			// or rules loaded.
			if (!ignoreUserConfigSupported || !ignoreRulesSupported)
				throw new InvalidOperationException(ConfinementUnavailableReason);
			args.AddRange(["-s", "workspace-write",
				"-c", "approval_policy='never'",
				"-c", "sandbox_workspace_write.network_access=false",
				"-c", "mcp_servers={}",
				"-c", AppConnectorsOff,
				"-c", "sandbox_workspace_write.exclude_tmpdir_env_var=true",
				"-c", "sandbox_workspace_write.exclude_slash_tmp=true"]);
			// A null windows value means the current OS is used; callers can pass an explicit
			// value.
			if (windows ?? OperatingSystem.IsWindows())
				args.AddRange(["-c", WindowsSandboxOverride]);
			args.AddRange([IgnoreUserConfigFlag, IgnoreRulesFlag]);
		}
		else
		{
			// Unconfined lanes run with no approvals and no sandbox.
			args.Add("--dangerously-bypass-approvals-and-sandbox");
			if (!native.AllowCodexAppConnectors)
				args.AddRange(["-c", AppConnectorsOff]);
		}

		// Example: "openai:gpt-5@high" yields "-m gpt-5" plus model_reasoning_effort set to
		// "high", provided the catalog lists "high".
		var (model, effort) = NormalizeModel(turn.Lane.Model);
		if (model is not null) args.AddRange(["-m", model]);
		if (effort is not null)
			args.AddRange(["-c", $"model_reasoning_effort={NativeLaneSupport.Toml(effort)}"]);

		// MCP overrides are added only for unconfined lanes, since confined lanes already pass
		// mcp_servers={}.
		if (!confined)
			args.AddRange(NativeLaneSupport.CodexMcpOverrides(
				native.McpServer,
				turn.RepositoryRoot,
				native.ExternalMcpServers,
				turn.ConversationId,
				hostToolsEndpoint));

		// The resume subcommand comes after all the options, followed by images and the stdin
		// marker.
		if (!string.IsNullOrWhiteSpace(threadId))
			args.AddRange(["resume", threadId]);

		foreach (var image in turn.Attachments.Where(a => a.IsImage))
			args.AddRange(["--image", image.LocalPath]);

		// The "-" argument must be last; it tells the CLI to read the prompt from stdin.
		args.Add("-");

		var psi = NativeLaneSupport.TurnStartInfo(executable, args, turn.RepositoryRoot);
		NativeLaneSupport.ScrubApiKeys(psi.EnvironmentVariables);
		return psi;
	}

	/// <summary>
	/// Drops any provider prefix before <c>:</c> and splits an optional
	/// <c>@effort</c> suffix into a CLI-bound model id and a reasoning effort the
	/// catalog admits. Blank/default yields no <c>-m</c> flag so Codex uses its
	/// configured default.
	/// </summary>
	internal static (string? Model, string? Effort) NormalizeModel(string model)
	{
		var value = model;
		// Only the text after the first colon is kept.
		var separator = value.IndexOf(':');
		if (separator >= 0)
			value = value[(separator + 1)..];
		value = value.Trim();
		if (value.Length == 0 || value.Equals("default", StringComparison.OrdinalIgnoreCase))
			return (null, null);

		var at = value.LastIndexOf('@');
		// at > 0 needs a non-empty model before the "@", and at < Length - 1 needs a non-empty
		// effort, so "gpt@" and "@high" stay whole.
		if (at > 0 && at < value.Length - 1)
		{
			var effort = value[(at + 1)..].Trim().ToLowerInvariant();
			// An effort the catalog does not list leaves the whole string, suffix included, as the
			// model id.
			if (ProviderPackCatalog.GetRequired("CodexCli")
				.SubscriptionCli.ReasoningEfforts.Contains(effort, StringComparer.Ordinal))
			{
				return (value[..at], effort);
			}
		}

		return (value, null);
	}

	/// <summary>
	/// Copies the element recursively into a mutable node tree that outlives the JsonDocument.
	/// </summary>
	internal static JsonNode? ToJsonNode(JsonElement element)
	{
		if (element.ValueKind == JsonValueKind.Object)
		{
			var obj = new JsonObject();
			foreach (var property in element.EnumerateObject())
				obj[property.Name] = ToJsonNode(property.Value);
			return obj;
		}

		if (element.ValueKind == JsonValueKind.Array)
		{
			var array = new JsonArray();
			foreach (var entry in element.EnumerateArray())
				array.Add(ToJsonNode(entry));
			return array;
		}

		// Scalars and null are reparsed from their raw text.
		return JsonNode.Parse(element.GetRawText());
	}

	/// <summary>
	/// One instance per turn, changed only by HandleEvent and its helpers on the pump, and read by
	/// RunAsync after the pump has finished.
	/// </summary>
	internal sealed class ParseState
	{
		public string? ThreadId;
		public string? LastMessage;
		public string? Error;
		public A.LlmFailureCategory? FailureCategory;
		public bool TurnCompleted;
		public string Model = "codex";
		/// <summary>
		/// Keys are item ids compared ordinally; an entry is added when a tool starts, or when a
		/// completion arrives with no prior start.
		/// </summary>
		public readonly Dictionary<string, DateTime> Started = new(StringComparer.Ordinal);
	}
}
