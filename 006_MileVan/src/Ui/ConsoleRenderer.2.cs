/*
 * Turns a stream of turn events into console output: either one compact JSON object per event, or
 * readable text with optional ANSI colors. Render first adds up token and cost usage. It then
 * writes streamed answer text to the output writer and diagnostics (tool calls, lane routing,
 * acceptance, errors) to a diagnostics writer, tracking whether the cursor sits at a line start so
 * each diagnostic begins on a fresh line. TrackOutcome runs after every event in both modes and
 * records the outcome and final text that callers read from the properties. Reset clears per-turn
 * state while session totals keep accumulating.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;

namespace MileVan.Ui;

public sealed class ConsoleRenderer
{
    /// <summary>
    /// Non-indented output keeps each serialized event on a single line; used both for
    /// serialization and for writing the final string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// ANSI SGR sequences; only applied through Paint when _color is set.
    /// </summary>
    private const string Dim = "\x1b[90m";
    private const string Red = "\x1b[31m";
    private const string Yellow = "\x1b[33m";
    private const string Cyan = "\x1b[36m";

    private readonly RendererOptions _options;
    private readonly bool _color;
    private readonly TextWriter _out;
    private readonly TextWriter _diag;
    /// <summary>
    /// Collects every streamed text delta, even in quiet mode, so FinalText can fall back to it
    /// when TurnCompleted carries no text.
    /// </summary>
    private readonly StringBuilder _text = new();
    private readonly Dictionary<string, string> _toolNames = new();
    /// <summary>
    /// Shared by both writers, since they are often the same console stream; true when the last
    /// character written was a newline.
    /// </summary>
    private bool _atLineStart = true;
    private bool _streamedText;
    /// <summary>
    /// True while reasoning deltas are streaming inline to _diag; BeginDiagLine then adds no break,
    /// and EndReasoning closes the block.
    /// </summary>
    private bool _inReasoning;

    public ConsoleRenderer(RendererOptions options, TextWriter? output = null, TextWriter? diagnostics = null)
    {
        _options = options;
        _out = output ?? Console.Out;
        // Only quiet text mode sends diagnostics to stderr, leaving stdout for the bare answer;
        // otherwise both go to stdout.
        _diag = diagnostics ?? (options.Quiet && !options.Json ? Console.Error : Console.Out);
        // Color needs the real console (no injected writers), non-JSON mode, an unset or empty
        // NO_COLOR, and an unredirected stream: stderr when quiet, stdout otherwise.
        _color = output is null && diagnostics is null
                 && !options.Json && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"))
                 && !(options.Quiet ? Console.IsErrorRedirected : Console.IsOutputRedirected);
    }

    /// <summary>
    /// Stays None after a plain TurnCompleted; only terminal events in TrackOutcome or
    /// FinishWithoutAcceptance change it.
    /// </summary>
    public TurnOutcome Outcome { get; private set; }

    /// <summary>
    /// Null until the first usage event; Reset clears only TurnTokens, and SessionCostUsd stays
    /// null unless some usage event reports a cost.
    /// </summary>
    public long? TurnTokens { get; private set; }
    public long? SessionTokens { get; private set; }
    public decimal? SessionCostUsd { get; private set; }
    public string? FinalText { get; private set; }

    /// <summary>
    /// Acts only for a turn that produced text but got no acceptance, error, exhaustion or
    /// abandonment. Quiet mode holds back the answer at TurnCompleted, so it is printed here.
    /// </summary>
    public void FinishWithoutAcceptance()
    {
        if (Outcome != TurnOutcome.None || FinalText is null) return;
        Outcome = TurnOutcome.Completed;
        if (_options.Json) return;
        if (_options.Quiet) _out.WriteLine(FinalText);
    }

    /// <summary>
    /// Session totals and _atLineStart are kept, so line tracking carries across turns.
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
        // Counted before the mode branch so JSON and text modes both keep totals. Example: input
        // 1200, output 300, TurnTokens null → 1500.
        if (evt is TurnUsageReported usage)
        {
            TurnTokens = (TurnTokens ?? 0) + usage.InputTokens + usage.OutputTokens;
            SessionTokens = (SessionTokens ?? 0) + usage.InputTokens + usage.OutputTokens;
            if (usage.CostUsd is { } cost) SessionCostUsd = (SessionCostUsd ?? 0m) + cost;
        }

        if (_options.Json)
        {
            RenderJson(evt);
            TrackOutcome(evt);
            return;
        }

        switch (evt)
        {
            case TextChunk text:
                // Appended before the quiet check so quiet mode still has text for FinalText.
                _text.Append(text.Delta);
                if (_options.Quiet) break;
                // Closes any open reasoning block so answer text starts on its own line.
                EndReasoning();
                _out.Write(text.Delta);
                _streamedText = true;
                // An empty delta leaves line state unchanged.
                if (text.Delta.Length > 0) _atLineStart = text.Delta[^1] == '\n';
                break;

            case ReasoningChunk reasoning:
                if (!_options.ShowThinking) break;
                // Called before _inReasoning is set, so only the first chunk of a reasoning run
                // breaks the current line; later chunks continue inline.
                BeginDiagLine();
                _inReasoning = true;
                _diag.Write(Paint(reasoning.Delta, Dim));
                if (reasoning.Delta.Length > 0) _atLineStart = reasoning.Delta[^1] == '\n';
                break;

            case ToolCallStarted started:
                EndReasoning();
                BeginDiagLine();
                _toolNames[started.ToolCallId] = started.ToolName;
                _diag.WriteLine(Paint("▸ " + started.ToolName + " " + Truncate(started.Input.ToJsonString(), 160), Dim));
                _atLineStart = true;
                break;

            case ToolCallCompleted completed:
                BeginDiagLine();
                // The cast truncates: 12.9 ms prints as 12.
                var ms = (long)completed.Elapsed.TotalMilliseconds;
                // Failures show the result flattened to one line and cut at 200 characters;
                // successes show only name and time.
                if (completed.IsError)
                    _diag.WriteLine(Paint($"✗ {completed.ToolName} ({ms} ms) {Truncate(OneLine(completed.Result), 200)}", Red));
                else
                    _diag.WriteLine(Paint($"✓ {completed.ToolName} ({ms} ms)", Dim));
                _atLineStart = true;
                break;

            case CodingLaneSelected selected:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[lane: {selected.Lane.Name} → {selected.Lane.Provider}/{selected.Lane.Model}]", Cyan));
                _atLineStart = true;
                break;

            case CodingLaneHandOff handOff:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[hand-off: {handOff.From.Name} → {handOff.To.Name} — {handOff.Reason}]", Yellow));
                _atLineStart = true;
                break;

            case CodingLaneSkipped skipped:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[skipping lane {skipped.Lane.Name}: {skipped.Reason}]", Dim));
                _atLineStart = true;
                break;

            case CodingLaneNotice notice:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[{notice.Lane}: {notice.Message}]", Dim));
                _atLineStart = true;
                break;

            case CodingLanesExhausted exhausted:
                BeginDiagLine();
                _diag.WriteLine(Paint($"[lanes exhausted: {exhausted.Reason}]", Red));
                _atLineStart = true;
                break;

            case CodingAcceptanceEvaluated evaluated:
                EndReasoning();
                BeginDiagLine();
                // Any status other than Passed or Failed is reported as unverified, and only
                // Passed is drawn in cyan.
                var status = evaluated.Result.Status switch
                {
                    CodingAcceptanceStatus.Passed => "acceptance passed",
                    CodingAcceptanceStatus.Failed => "acceptance failed",
                    _ => "completion unverified"
                };
                _diag.WriteLine(Paint($"[{status}: {evaluated.Result.Summary}]",
                    evaluated.Result.Status == CodingAcceptanceStatus.Passed ? Cyan : Yellow));
                // Lists failing checks only; a missing exit code prints "unavailable".
                foreach (var check in evaluated.Result.Checks.Where(c => !c.Passed))
                    _diag.WriteLine(Paint($"  {check.Name}: exit {check.ExitCode?.ToString() ?? "unavailable"}{(check.TimedOut ? " (timed out)" : "")}", Yellow));
                // In quiet mode the held-back answer is printed here unless acceptance failed;
                // TrackOutcome then sets Outcome, so FinishWithoutAcceptance will not print it
                // again.
                if (_options.Quiet && evaluated.Result.Status != CodingAcceptanceStatus.Failed && FinalText is not null)
                    _out.WriteLine(FinalText);
                _atLineStart = true;
                break;

            case CodingTurnLimitReached limit:
                EndReasoning();
                BeginDiagLine();
                _diag.WriteLine(Paint($"[job stopped: {limit.Reason} Completion is unverified.]", Yellow));
                _atLineStart = true;
                break;

            case WorkingContextCompactionCompleted compacted:
                // Only on-demand compactions report their result, while the start message below
                // appears for every compaction.
                if (compacted.Reason == WorkingContextCompactionReason.OnDemand)
                {
                    BeginDiagLine();
                    _diag.WriteLine(Paint(compacted.Applied
                        ? $"[context compacted: {compacted.OriginalCharacters:N0} → {compacted.CompactedCharacters:N0} characters]"
                        : "[nothing to compact yet: the conversation is still short enough to send in full]", Dim));
                    _atLineStart = true;
                }
                break;

            case WorkingContextCompactionStarted:
                BeginDiagLine();
                _diag.WriteLine(Paint("[compacting context…]", Dim));
                _atLineStart = true;
                break;

            case TurnCompleted completed:
                EndReasoning();
                // The event's own text wins; null or empty falls back to the accumulated stream.
                FinalText = string.IsNullOrEmpty(completed.FinalText) ? _text.ToString() : completed.FinalText;
                if (!_options.Quiet)
                {
                    // Three cases: streamed text replaced by a different final answer (shown with
                    // a banner), nothing streamed so the answer is printed once, or the answer is
                    // already on screen and only its line is ended.
                    if (completed.ReplacesStreamedText && _streamedText && !string.IsNullOrEmpty(completed.FinalText))
                    {
                        BeginLine();
                        _out.WriteLine(Paint("[final answer replaces the streamed text]", Dim));
                        _out.WriteLine(completed.FinalText);
                    }
                    else if (!_streamedText && !string.IsNullOrEmpty(completed.FinalText))
                    {
                        _out.WriteLine(completed.FinalText);
                    }
                    else
                    {
                        BeginLine();
                    }
                    // One decimal: 3.46 s prints "(3.5s)".
                    _out.WriteLine(Paint($"({completed.Duration.TotalSeconds:F1}s)", Dim));
                }
                _atLineStart = true;
                break;

            case TurnErrored errored:
                EndReasoning();
                BeginDiagLine();
                _diag.WriteLine(Paint("error: " + errored.Message, Red));
                // Details appear only when non-blank, cut to 600 characters.
                if (!string.IsNullOrWhiteSpace(errored.Details)) _diag.WriteLine(Paint(Truncate(errored.Details, 600), Dim));
                _atLineStart = true;
                break;

            case TurnAbandoned abandoned:
                BeginDiagLine();
                _diag.WriteLine(Paint("turn abandoned: " + abandoned.Reason, Yellow));
                _atLineStart = true;
                break;
        }
        // In text mode FinalText is already set for TurnCompleted, so TrackOutcome keeps it; in
        // JSON mode TrackOutcome is the only place it gets set.
        TrackOutcome(evt);
    }

    private void TrackOutcome(TurnEvent evt)
    {
        switch (evt)
        {
            // A newly selected lane starts a fresh attempt, discarding text from the previous lane
            // so FinalText reflects only the last one.
            case CodingLaneSelected:
                FinalText = null;
                _text.Clear();
                _streamedText = false;
                break;

            case TurnCompleted completed:
                if (FinalText is null) FinalText = string.IsNullOrEmpty(completed.FinalText) ? _text.ToString() : completed.FinalText;
                break;

            case CodingAcceptanceEvaluated evaluated:
                // A failed acceptance counts as Completed rather than Errored; Passed and
                // unverified both count as Accepted.
                Outcome = evaluated.Result.Status == CodingAcceptanceStatus.Failed
                    ? TurnOutcome.Completed : TurnOutcome.Accepted;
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

    private void RenderJson(TurnEvent evt)
    {
        try
        {
            // Serializing with the runtime type includes the derived event's properties; a
            // non-object result becomes an empty object.
            var node = JsonSerializer.SerializeToNode(evt, evt.GetType(), JsonOptions) as JsonObject ?? new JsonObject();
            // "type" is placed first, and each value is deep-cloned because a JsonNode can belong
            // to only one parent. A property named "type" would overwrite it.
            var wrapper = new JsonObject { ["type"] = evt.GetType().Name };
            foreach (var property in node)
                wrapper[property.Key] = property.Value?.DeepClone();
            _out.WriteLine(wrapper.ToJsonString(JsonOptions));
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            // Fall back to a minimal envelope instead of failing the turn.
            _out.WriteLine(new JsonObject
            {
                ["type"] = evt.GetType().Name,
                ["turnId"] = evt.TurnId,
                ["serializationError"] = ex.Message
            }.ToJsonString(JsonOptions));
        }
    }

    private void BeginDiagLine()
    {
        // While reasoning streams, diagnostics follow it without a line break.
        if (_inReasoning) return;
        BeginLine();
    }

    private void BeginLine()
    {
        // Skipped in quiet mode, where streamed text never reaches _out.
        if (!_atLineStart && !_options.Quiet)
        {
            _out.WriteLine();
            _atLineStart = true;
        }
    }

    private void EndReasoning()
    {
        if (!_inReasoning) return;
        _inReasoning = false;
        if (!_atLineStart)
        {
            _diag.WriteLine();
            _atLineStart = true;
        }
    }

    /// <summary>
    /// Appends the reset sequence so color never bleeds into later output.
    /// </summary>
    private string Paint(string text, string code) => _color ? code + text + "\x1b[0m" : text;

    private static string OneLine(string value) => value.ReplaceLineEndings(" ");

    /// <summary>
    /// Keeps max characters plus an ellipsis: 250 characters at max 200 gives 201.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length > max ? value[..max] + "…" : value;
}
