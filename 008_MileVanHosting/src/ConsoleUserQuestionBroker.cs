/*
 * AskAsync writes the text from Render, reads one line under a lock and hands it to Parse, which
 * turns option numbers, option labels or free text into a UserAnswer. The second constructor lets
 * a reader, writer and redirect flag replace the console, and each null falls back to it.
 */
using System.Text;
using SydeTor.Coding.Interaction;

namespace MileVan.Hosting;

/// <summary>
/// Blocking terminal implementation of the coding-agent's structured question contract.
/// Headless roots and redirected standard input return <see cref="UserAnswer.NoOne"/> immediately
/// instead of waiting for an answer that cannot arrive.
/// </summary>
public sealed class ConsoleUserQuestionBroker : IUserQuestionBroker
{
    private readonly bool _nonInteractive;
    private readonly bool _promptToStderr;
    private readonly TextReader? _input;
    private readonly TextWriter? _output;
    /// <summary>
    /// When null, Console.IsInputRedirected is consulted on each call.
    /// </summary>
    private readonly bool? _inputRedirected;
    private readonly object _promptGate = new();

    public ConsoleUserQuestionBroker(bool nonInteractive, bool promptToStderr = false)
        : this(nonInteractive, promptToStderr, null, null, null)
    {
    }

    public ConsoleUserQuestionBroker(bool nonInteractive, bool promptToStderr, TextReader? input, TextWriter? output, bool? inputRedirected)
    {
        _nonInteractive = nonInteractive;
        _promptToStderr = promptToStderr;
        _input = input;
        _output = output;
        _inputRedirected = inputRedirected;
    }

    public Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct)
    {
        // Cancellation is checked before and after the blocking read; a read already waiting is
        // not interrupted.
        ct.ThrowIfCancellationRequested();
        if (_nonInteractive || (_inputRedirected ?? Console.IsInputRedirected)) return Task.FromResult(UserAnswer.NoOne);
        string? line;
        lock (_promptGate)
        {
            var writer = _output ?? (_promptToStderr ? Console.Error : Console.Out);
            writer.Write(Render(request));
            writer.Flush();
            line = (_input ?? Console.In).ReadLine();
        }
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Parse(line, request));
    }

    /// <summary>
    /// Options are numbered from 1 to match Parse. Multiple choice with free text ends in "answer
    /// (numbers separated by commas, your own answer, empty to skip): ".
    /// </summary>
    public static string Render(UserQuestionRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.Append("Question: ").AppendLine(request.Question);
        if (!string.IsNullOrWhiteSpace(request.Context)) sb.Append("  ").AppendLine(request.Context);
        for (var i = 0; i < request.Options.Count; i++)
        {
            var option = request.Options[i];
            sb.Append("  ").Append(i + 1).Append(") ").Append(option.Label);
            if (!string.IsNullOrWhiteSpace(option.Description)) sb.Append(" - ").Append(option.Description);
            sb.AppendLine();
        }
        var hints = new List<string>();
        if (request.Options.Count > 0) hints.Add(request.AllowMultiple ? "numbers separated by commas" : "a number");
        if (request.AllowFreeText) hints.Add("your own answer");
        hints.Add("empty to skip");
        sb.Append("  answer (").Append(string.Join(", ", hints)).Append("): ");
        return sb.ToString();
    }

    /// <summary>
    /// Null, empty or whitespace-only input is Declined. Numbers are tried first, then labels, then
    /// free text.
    /// </summary>
    public static UserAnswer Parse(string? line, UserQuestionRequest request)
    {
        var trimmed = line?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return UserAnswer.Declined;

        if (request.Options.Count > 0)
        {
            // For example "2, 3" yields tokens "2" and "3"; empty pieces such as in "2,,3" are
            // dropped.
            var tokens = trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var numbers = new List<int>();
            // Starts false when there are no tokens, e.g. the line ",", so an answer made only of
            // commas never counts as a numeric choice.
            var numeric = tokens.Length > 0;
            foreach (var token in tokens)
            {
                // One non-number or out-of-range token drops the whole line to label matching.
                if (int.TryParse(token, out var number) && number >= 1 && number <= request.Options.Count)
                {
                    numbers.Add(number);
                    continue;
                }
                numeric = false;
                break;
            }
            if (numeric)
            {
                // For a single choice only the first number counts, e.g. "3,1" selects option 3.
                if (!request.AllowMultiple) numbers = [numbers[0]];
                // Repeated numbers collapse, so "1,1" selects option 1 once.
                return UserAnswer.From(null, numbers.Distinct().Select(n => request.Options[n - 1].Label).ToList());
            }

            // Labels count as a choice only when every token names an option. Otherwise the line remains free text.
            var labels = tokens.Select(token => request.Options.FirstOrDefault(o =>
                string.Equals(o.Label, token, StringComparison.OrdinalIgnoreCase))).ToList();
            if (labels.Count > 0 && labels.All(o => o is not null))
            {
                // Selected labels take the option's own casing, not the typed casing.
                var selected = labels.Select(o => o!.Label).ToList();
                return UserAnswer.From(null, request.AllowMultiple ? selected : [selected[0]]);
            }
        }

        // Without free text, an unmatched line yields an unanswered result whose message tells the
        // agent to decide itself.
        return request.AllowFreeText
            ? UserAnswer.From(trimmed, null)
            : new UserAnswer(false, null, Array.Empty<string>(),
                "The answer did not match an option and the question does not allow free text. Decide yourself, state your assumption, and continue.");
    }
}
