/*
 * Turns a stream of turn events into console output: either one compact JSON object per event, or
 * streamed answer text plus optionally coloured progress lines. Render also accumulates token and
 * cost totals and, through TrackOutcome, the turn's Outcome and FinalText, which callers read
 * after the turn. Reset clears the per-turn state between turns while the session totals keep
 * growing. The _atLineStart and _inReasoning flags persist across writes, so diagnostic lines
 * start on a fresh line while reasoning deltas run together. In quiet mode the answer is not
 * streamed; instead it is printed by the acceptance event or by one of the Finish methods.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;

namespace MileVan.Ui;

public sealed record RendererOptions
{
    /// <summary>
    /// When set, each event is written as JSON on the output writer, and no colour or
    /// human-readable text is produced.
    /// </summary>
    public bool Json { get; init; }

    /// <summary>
    /// Only gates ReasoningChunk events in human mode; without it, reasoning falls through the
    /// switch and is not printed.
    /// </summary>
    public bool ShowThinking { get; init; }

    /// <summary>
    /// Suppress streamed text (print only the final answer).
    /// </summary>
    public bool Quiet { get; init; }
}

/// <summary>
/// Renders TurnEvents: streamed text + diagnostic progress lines for humans,
/// or one JSON object per event for --json.
/// </summary>
public sealed class ConsoleRenderer
{
    private readonly RendererOptions _options;
    private readonly bool _color;
    private readonly TextWriter _out;
    private readonly TextWriter _diag;
    /// <summary>
    /// Collects every answer delta, even in quiet mode, so FinalText can fall back to it when the
    /// completed turn carries no text.
    /// </summary>
    private readonly StringBuilder _text = new();
    private readonly Dictionary<string, string> _toolNames = [];
    /// <summary>
    /// Whether the last character written ended a line. It is shared by both writers, which may be
    /// the same console stream.
    /// </summary>
    private bool _atLineStart = true;
    /// <summary>
    /// Whether any answer text reached the output this turn; TurnCompleted uses it to decide how to
    /// print the final answer.
    /// </summary>
    private bool _streamedText;
    /// <summary>
    /// True while reasoning deltas are being written, so diagnostic lines do not break into them.
    /// </summary>
    private bool _inReasoning;

    public ConsoleRenderer(
        RendererOptions options,
        TextWriter? output = null,
        TextWriter? diagnostics = null)
    {
        _options = options;
        _out = output ?? Console.Out;
        // Quiet keeps stdout for the final answer, so progress lines and
        // advisories go to stderr.
        _diag = diagnostics ??
            (options.Quiet && !options.Json ? Console.Error : Console.Out);
        // Colour is enabled only when both writers are the console defaults, JSON is off, NO_COLOR
        // is unset or empty, and the stream that carries progress is not redirected. That stream
        // is stderr in quiet mode and stdout otherwise.
        _color =
            ReferenceEquals(output, null) &&
            ReferenceEquals(diagnostics, null) &&
            !options.Json &&
            string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")) &&
            !(options.Quiet ? Console.IsErrorRedirected : Console.IsOutputRedirected);
    }

    /// <summary>
    /// Unindented output keeps each serialized event on one line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Starts as None after Reset and is set by TrackOutcome or the Finish methods; the last write
    /// wins.
    /// </summary>
    public TurnOutcome Outcome { get; private set; }

    /// <summary>
    /// Billable (real, non-estimated) input+output tokens the turn reported
    /// so far; null when nothing measured arrived this turn.
    /// </summary>
    public long? TurnTokens { get; private set; }

    /// <summary>Billable tokens across the whole conversation (every turn).</summary>
    public long? SessionTokens { get; private set; }

    /// <summary>
    /// Summed provider-reported USD across the whole conversation; null when
    /// no charge was ever reported.
    /// </summary>
    public decimal? SessionCostUsd { get; private set; }

    public string? FinalText { get; private set; }

    /// <summary>
    /// Acts only when no outcome was recorded and an answer exists, and then marks the turn
    /// completed. Only quiet human mode prints the answer here, because other human modes already
    /// streamed it.
    /// </summary>
    public void FinishWithoutAcceptance()
    {
        if (Outcome != TurnOutcome.None || FinalText is null)
        {
            return;
        }

        Outcome = TurnOutcome.Completed;
        if (_options.Json)
        {
            // The JSON reader already received the runner's structured
            // terminal events.
            return;
        }

        if (_options.Quiet)
        {
            _out.WriteLine(FinalText);
        }
    }

    /// <summary>
    /// Sets Completed unconditionally, replacing any outcome recorded earlier, such as
    /// AcceptanceFailed.
    /// </summary>
    public void FinishVerifiedGoal()
    {
        Outcome = TurnOutcome.Completed;
        if (_options.Quiet && !_options.Json && FinalText is not null)
        {
            // Quiet output suppresses the streamed answer, so deliver the
            // verified answer exactly once here.
            _out.WriteLine(FinalText);
        }
    }

    /// <summary>
    /// SessionTokens, SessionCostUsd and _atLineStart are left alone: the totals span the
    /// conversation, and the line state describes the terminal itself.
    /// </summary>
    public void Reset()
    {
        Outcome = TurnOutcome.None;
        FinalText = null;
        TurnTokens = null;
        _text.Clear();
        _toolNames.Clear();
        _streamedText = false;
        _inReasoning = false;
    }

    public void Render(TurnEvent evt)
    {
        // Usage is counted before the mode split, so JSON and human output keep the same totals.
        // For example, measured reports of 100+50 and 20+10 tokens give TurnTokens 180.
        if (evt is TurnUsageReported usage)
        {
            // Only measured (non-estimated) usage counts toward the token
            // totals.
            if (!usage.Estimated)
            {
                TurnTokens = (TurnTokens ?? 0) + usage.InputTokens + usage.OutputTokens;
                SessionTokens = (SessionTokens ?? 0) + usage.InputTokens + usage.OutputTokens;
            }

            // Cost is added even when the token counts are estimated.
            if (usage.CostUsd is { } cost)
            {
                SessionCostUsd = (SessionCostUsd ?? 0m) + cost;
            }
        }

        // JSON mode skips all human formatting but still records the outcome.
        if (_options.Json)
        {
            RenderJson(evt);
            TrackOutcome(evt);
            return;
        }

        switch (evt)
        {
            case TextChunk text:
                // Appended before the quiet check so the fallback final text is complete in every
                // mode.
                _text.Append(text.Delta);
                if (_options.Quiet)
                {
                    break;
                }

                // Closes any open reasoning line before answer text begins.
                EndReasoning();
                _out.Write(text.Delta);
                _streamedText = true;
                if (text.Delta.Length > 0)
                {
                    // An empty delta leaves the line state unchanged.
                    _atLineStart = text.Delta[^1] == '\n';
                }

                break;
            case ReasoningChunk reasoning when _options.ShowThinking:
                // Runs before _inReasoning is set, so the first reasoning delta starts on a fresh
                // line and later deltas continue it.
                BeginDiagLine();
                _inReasoning = true;
                _diag.Write(Paint(reasoning.Delta, "\u001b[90m"));
                if (reasoning.Delta.Length > 0)
                {
                    _atLineStart = reasoning.Delta[^1] == '\n';
                }

                break;
            case ToolCallStarted started:
                EndReasoning();
                BeginDiagLine();
                _toolNames[started.ToolCallId] = started.ToolName;
                // The tool input appears as compact JSON, cut to 160 characters plus an ellipsis.
                _diag.WriteLine(Paint(
                    "▸ " + started.ToolName + " " + Truncate(
                        started.Input.ToJsonString(), 160), "\u001b[90m"));
                _atLineStart = true;
                break;
            case ToolCallCompleted completed:
                BeginDiagLine();
                // Elapsed time is cut to whole milliseconds, so 12.9 ms prints as 12 ms.
                var ms = (long)completed.Elapsed.TotalMilliseconds;
                if (completed.IsError)
                {
                    // A failing tool result is flattened to one line and cut to 200 characters.
                    _diag.WriteLine(Paint(
                        $"✗ {completed.ToolName} ({ms} ms) " + Truncate(
                            OneLine(completed.Result), 200), "\u001b[31m"));
                }
                else
                {
                    _diag.WriteLine(Paint(
                        $"✓ {completed.ToolName} ({ms} ms)", "\u001b[90m"));
                }

                _atLineStart = true;
                break;
            case CodingLaneSelected selected:
                BeginDiagLine();
                // TrackOutcome also discards text gathered so far on this event, because the newly
                // selected lane starts its answer anew.
                _diag.WriteLine(Paint(
                    $"[lane: {selected.Lane.Name} → {selected.Lane.Provider}/{selected.Lane.Model}]",
                    "\u001b[36m"));
                _atLineStart = true;
                break;
            case CodingLaneHandOff handOff:
                BeginDiagLine();
                _diag.WriteLine(Paint(
                    $"[hand-off: {handOff.From.Name} → {handOff.To.Name} — {handOff.Reason}]",
                    "\u001b[33m"));
                _atLineStart = true;
                break;
            case CodingLaneSkipped skipped:
                BeginDiagLine();
                _diag.WriteLine(Paint(
                    $"[skipping lane {skipped.Lane.Name}: {skipped.Reason}]",
                    "\u001b[90m"));
                _atLineStart = true;
                break;
            case CodingLaneNotice notice:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[{notice.Lane}: {notice.Message}]", "\u001b[90m"));
                _atLineStart = true;
                break;
            case CodingLanesExhausted exhausted:
                BeginDiagLine();
                _diag.WriteLine(Paint(
                    "[lanes exhausted: " + exhausted.Reason + "]", "\u001b[31m"));
                _atLineStart = true;
                break;
            case CodingAcceptanceEvaluated acceptance:
                EndReasoning();
                BeginDiagLine();
                // Any status other than Passed or Failed is labelled unverified.
                var label = acceptance.Result.Status switch
                {
                    CodingAcceptanceStatus.Passed => "acceptance passed",
                    CodingAcceptanceStatus.Failed => "acceptance failed",
                    _ => "completion unverified"
                };
                // Without individual checks, a single summary line is printed, in cyan only when
                // acceptance passed.
                if (acceptance.Result.Checks.Count == 0)
                {
                    _diag.WriteLine(Paint(
                        $"[{label}: {acceptance.Result.Summary}]",
                        acceptance.Result.Status ==
                            CodingAcceptanceStatus.Passed
                            ? "\u001b[36m"
                            : "\u001b[33m"));
                }
                else
                {
                    // The heading is written without colour; each check follows on its own
                    // indented lines.
                    _diag.WriteLine("[verification]");
                    foreach (CodingAcceptanceCheck check in
                        acceptance.Result.Checks)
                    {
                        RenderVerificationCheck(check);
                    }
                }

                // Runs before TrackOutcome records the acceptance outcome for this event.
                if (_options.Quiet &&
                    acceptance.Result.Status != CodingAcceptanceStatus.Failed &&
                    FinalText is not null)
                {
                    // A failed check keeps the final answer back; otherwise
                    // quiet output prints it here.
                    _out.WriteLine(FinalText);
                }

                _atLineStart = true;
                break;
            // TrackOutcome records a turn limit as Errored.
            case CodingTurnLimitReached limit:
                EndReasoning();
                BeginDiagLine();
                _diag.WriteLine(Paint(
                    "[job stopped: " + limit.Reason +
                    " Completion is unverified.]", "\u001b[33m"));
                _atLineStart = true;
                break;
            // Only manual compactions are reported; compactions for other reasons produce no line.
            // N0 adds group separators, for example 12,345 → 4,000.
            case WorkingContextCompactionCompleted compaction
                when compaction.Reason ==
                    WorkingContextCompactionReason.Manual:
                BeginDiagLine();
                _diag.WriteLine(Paint(
                    compaction.Applied
                        ? $"[context compacted: {compaction.OriginalCharacters:N0} → {compaction.CompactedCharacters:N0} characters]"
                        : "[nothing to compact yet: the conversation is still short enough to send in full]",
                    "\u001b[90m"));
                _atLineStart = true;
                break;
            // Announced whatever the reason, unlike the completion above.
            case WorkingContextCompactionStarted:
                BeginDiagLine();
                _diag.WriteLine(Paint("[compacting context…]", "\u001b[90m"));
                _atLineStart = true;
                break;
            case TurnCompleted completed:
                EndReasoning();
                // Prefer the turn's final text; fall back to what streamed.
                FinalText = string.IsNullOrEmpty(completed.FinalText)
                    ? _text.ToString()
                    : completed.FinalText;
                if (!_options.Quiet)
                {
                    // A carried answer whose narration was already streamed
                    // replaces that stream: say so, then deliver the carried
                    // answer exactly once rather than printing both copies.
                    if (completed.ReplacesStreamedText && _streamedText &&
                        !string.IsNullOrEmpty(completed.FinalText))
                    {
                        BeginLine();
                        _out.WriteLine(Paint(
                            "[final answer replaces the streamed text]",
                            "\u001b[90m"));
                        _out.WriteLine(completed.FinalText);
                    }
                    // Nothing streamed: print the final answer once.
                    else if (!_streamedText &&
                        !string.IsNullOrEmpty(completed.FinalText))
                    {
                        _out.WriteLine(completed.FinalText);
                    }
                    else
                    {
                        // The answer already streamed, so only the current line is ended.
                        BeginLine();
                    }

                    // Turn duration to one decimal place, for example 2.345 s prints as (2.3s).
                    _out.WriteLine(Paint(
                        $"({completed.Duration.TotalSeconds:F1}s)", "\u001b[90m"));
                }

                _atLineStart = true;
                break;
            case TurnErrored errored:
                EndReasoning();
                BeginDiagLine();
                _diag.WriteLine(Paint("error: " + errored.Message, "\u001b[31m"));
                if (!string.IsNullOrWhiteSpace(errored.Details))
                {
                    // Error details are cut to 600 characters.
                    _diag.WriteLine(Paint(Truncate(errored.Details, 600), "\u001b[90m"));
                }

                _atLineStart = true;
                break;
            case TurnAbandoned abandoned:
                BeginDiagLine();
                _diag.WriteLine(Paint("turn abandoned: " + abandoned.Reason, "\u001b[33m"));
                _atLineStart = true;
                break;
        }

        TrackOutcome(evt);
    }

    /// <summary>
    /// Runs in both modes after rendering. FinalText and the streamed flag are cleared on lane
    /// selection, so they reflect only the last lane's answer.
    /// </summary>
    private void TrackOutcome(TurnEvent evt)
    {
        if (evt is CodingLaneSelected)
        {
            FinalText = null;
            _text.Clear();
            _streamedText = false;
            return;
        }

        switch (evt)
        {
            case TurnCompleted completed:
                // In JSON mode this is the only place FinalText is set, because the human-mode
                // case above never runs.
                FinalText ??= string.IsNullOrEmpty(completed.FinalText)
                    ? _text.ToString()
                    : completed.FinalText;
                break;
            case CodingAcceptanceEvaluated acceptance:
                Outcome = acceptance.Result.Status is
                    CodingAcceptanceStatus.Failed
                        ? TurnOutcome.AcceptanceFailed
                        : TurnOutcome.Completed;
                break;
            case CodingTurnLimitReached:
                Outcome = TurnOutcome.Errored;
                break;
            case TurnErrored:
                Outcome = TurnOutcome.Errored;
                break;
            case CodingLanesExhausted:
                Outcome = TurnOutcome.Exhausted;
                break;
            case TurnAbandoned:
                Outcome = TurnOutcome.Abandoned;
                break;
        }
    }

    private void RenderVerificationCheck(CodingAcceptanceCheck check)
    {
        // Shows, for example, "exit 1 (timed out)", or "exit unavailable" when no exit code was
        // reported.
        var exit = "exit " + (check.ExitCode?.ToString() ?? "unavailable") +
            (check.TimedOut ? " (timed out)" : "");
        var name = DiagnosticField(check.Name);
        var evidence = check.TestEvidence;
        // Checks without test evidence are reported as plain command checks.
        if (evidence is null)
        {
            _diag.WriteLine(
                $"  {name}: command check {(check.Passed ? "passed" : "failed")} · {exit}");
            return;
        }

        var status = evidence.Status switch
        {
            CodingTestRunStatus.Passed => "tests passed at recorded source",
            CodingTestRunStatus.TestFailures => "tests failed",
            CodingTestRunStatus.NoTests => evidence.Counts is { Total: > 0, Executed: 0 }
                ? "no tests executed"
                : "no tests discovered",
            CodingTestRunStatus.CommandFailed => "test command failed",
            CodingTestRunStatus.ArtifactMissing => "test report missing",
            CodingTestRunStatus.ArtifactInvalid => "test report unreadable",
            CodingTestRunStatus.Inconsistent => "test report disagrees with the run",
            CodingTestRunStatus.SourceUnavailable => "test source unavailable",
            CodingTestRunStatus.SourceChangedDuringTests => "source changed during tests",
            _ => "test result unavailable"
        };
        _diag.WriteLine($"  {name}: {status} · {exit}");
        if (evidence.Counts is { } counts)
        {
            _diag.WriteLine(
                $"    {counts.Total} total · {counts.Executed} executed · {counts.Passed} passed · {counts.Failed} failed · {counts.Errors} errors · {counts.Skipped} skipped");
        }

        if (evidence.Source is { } source)
        {
            _diag.WriteLine(
                $"    Recorded source: {DiagnosticField(source.Reference)} {DiagnosticField(source.Revision)}");
        }

        // The evidence message is shown only when the tests did not pass.
        if (evidence.Status != CodingTestRunStatus.Passed &&
            !string.IsNullOrWhiteSpace(evidence.Message))
        {
            _diag.WriteLine($"    {DiagnosticField(evidence.Message)}");
        }
    }

    /// <summary>
    /// Null becomes "unavailable". Other values keep their first 250 characters, with control
    /// characters, including newlines and escape, replaced by spaces so each field stays on one
    /// line and emits no terminal codes.
    /// </summary>
    private static string DiagnosticField(string? value)
        => value is null
            ? "unavailable"
            : new string(value.Take(250).Select(
                ch => char.IsControl(ch) ? ' ' : ch).ToArray());

    private void RenderJson(TurnEvent evt)
    {
        // The runtime type name becomes the "type" field that tells JSON readers which event this
        // is.
        var type = evt.GetType().Name;
        try
        {
            // Serialize as the concrete runtime type so every derived field
            // is present.
            var node = JsonSerializer.SerializeToNode(
                    evt,
                    evt.GetType(),
                    JsonOptions) as JsonObject ?? new JsonObject();

            // "type" is added first; serialized properties follow in their serialized order.
            var payload = new JsonObject { ["type"] = type };
            foreach (var kv in node)
            {
                // Deep-clone before re-parenting: a node can belong to only
                // one tree.
                payload[kv.Key] = kv.Value?.DeepClone();
            }

            _out.WriteLine(payload.ToJsonString(JsonOptions));
        }
        catch (Exception caught) when (
            caught is NotSupportedException or JsonException or
                InvalidOperationException)
        {
            // Never let one event kill the session: emit a minimal line.
            _out.WriteLine(new JsonObject
            {
                ["type"] = type,
                ["turnId"] = evt.TurnId,
                ["serializationError"] = caught.Message,
            }.ToJsonString(JsonOptions));
        }
    }

    private void BeginDiagLine()
    {
        // Reasoning deltas continue on the current line.
        if (_inReasoning)
        {
            return;
        }
        BeginLine();
    }

    /// <summary>
    /// The newline goes only to the output writer and is skipped in quiet mode.
    /// </summary>
    private void BeginLine()
    {
        if (!_atLineStart && !_options.Quiet)
        {
            _out.WriteLine();
            _atLineStart = true;
        }
    }

    /// <summary>
    /// Ends the reasoning line on the diagnostics writer, where the reasoning was written.
    /// </summary>
    private void EndReasoning()
    {
        if (!_inReasoning)
        {
            return;
        }

        _inReasoning = false;
        if (!_atLineStart)
        {
            _diag.WriteLine();
            _atLineStart = true;
        }
    }

    /// <summary>
    /// Wraps the text in the given ANSI code and the reset sequence only when colour is enabled.
    /// </summary>
    private string Paint(string text, string code) =>
        _color ? code + text + "\u001b[0m" : text;

    private static string OneLine(string value) =>
        value.ReplaceLineEndings(" ");

    /// <summary>
    /// For example, a 200-character value with max 160 becomes its first 160 characters followed by
    /// "…".
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length > max ? value[..max] + "…" : value;
}
