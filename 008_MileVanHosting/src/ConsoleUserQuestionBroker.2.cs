/*
 * Puts a question to a person on the console and turns the typed line into an answer. AskAsync
 * returns a no-one answer straight away when the broker is non-interactive or input is redirected.
 * Otherwise it prints the Render output, reads one line and hands that line to Parse. Reader,
 * writer and redirect flag can be supplied through the second constructor; when any of them is
 * null, the process console is used instead.
 */
using System.Text;
using SydeTor.Coding.Interaction;

namespace MileVan.Hosting;

/// <summary>
/// Simple synchronous console broker for non-TUI hosts. Cancellation is checked before
/// and after reading a line; a blocked reader does not stop until a line arrives.
/// </summary>
public sealed class ConsoleUserQuestionBroker : IUserQuestionBroker
{
    private readonly bool _nonInteractive;
    private readonly bool _promptToStderr;
    private readonly TextReader? _input;
    private readonly TextWriter? _output;
    /// <summary>
    /// Null means Console.IsInputRedirected is consulted on each call.
    /// </summary>
    private readonly bool? _inputRedirected;
    private readonly object _promptGate = new();

    public ConsoleUserQuestionBroker(bool nonInteractive, bool promptToStderr = false)
        : this(nonInteractive, promptToStderr, null, null, null)
    {
    }

    public ConsoleUserQuestionBroker(
        bool nonInteractive,
        bool promptToStderr,
        TextReader? input,
        TextWriter? output,
        bool? inputRedirected)
    {
        _nonInteractive = nonInteractive;
        _promptToStderr = promptToStderr;
        _input = input;
        _output = output;
        _inputRedirected = inputRedirected;
    }

    public Task<UserAnswer> AskAsync(UserQuestionRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_nonInteractive || (_inputRedirected ?? Console.IsInputRedirected))
            return Task.FromResult(UserAnswer.NoOne);
        string? line;
        // Serializes prompts so concurrent questions do not mix their output or take each other's
        // lines.
        lock (_promptGate)
        {
            var writer = _output ?? (_promptToStderr ? Console.Error : Console.Out);
            writer.Write(Render(request));
            writer.Flush();
            line = (_input ?? Console.In).ReadLine();
        }
        // Checked again after the read, so a line that arrives after cancellation is discarded by
        // the throw.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Parse(line, request));
    }

    /// <summary>
    /// Options are numbered from 1. For example, two options with neither multiple choice nor free
    /// text end the prompt with "  answer (a number, empty to skip): ".
    /// </summary>
    public static string Render(UserQuestionRequest request)
    {
        var s = new StringBuilder();
        s.AppendLine();
        s.Append("Question: ").AppendLine(request.Question);
        if (!string.IsNullOrWhiteSpace(request.Context))
            s.Append("  ").AppendLine(request.Context);
        for (var i = 0; i < request.Options.Count; i++)
        {
            var o = request.Options[i];
            s.Append("  ").Append(i + 1).Append(") ").Append(o.Label);
            if (!string.IsNullOrWhiteSpace(o.Description)) s.Append(" - ").Append(o.Description);
            s.AppendLine();
        }
        var accepted = new List<string>();
        if (request.Options.Count > 0) accepted.Add(request.AllowMultiple ? "numbers separated by commas" : "a number");
        if (request.AllowFreeText) accepted.Add("your own answer");
        accepted.Add("empty to skip");
        s.Append("  answer (").Append(string.Join(", ", accepted)).Append("): ");
        return s.ToString();
    }

    public static UserAnswer Parse(string? line, UserQuestionRequest request)
    {
        var trimmed = line?.Trim();
        // A null or blank line, including the null that ReadLine returns at end of stream, counts
        // as declining.
        if (string.IsNullOrEmpty(trimmed)) return UserAnswer.Declined;

        if (request.Options.Count > 0)
        {
            // Numbers are tried first, and every comma-separated token must be an in-range number.
            // With three options, "1, 3" picks the first and third, while "1, 4" falls through to
            // label matching.
            var tokens = trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var numberedSelections = new List<int>();
            // A line made only of commas yields no tokens, so it skips both matching paths and
            // reaches the free-text check.
            var numbersOnly = tokens.Length > 0;
            foreach (var token in tokens)
            {
                if (int.TryParse(token, out var selected) && selected >= 1 && selected <= request.Options.Count)
                    numberedSelections.Add(selected);
                else
                {
                    numbersOnly = false;
                    break;
                }
            }
            if (numbersOnly)
            {
                // Single choice keeps only the first number; Distinct then collapses repeats such
                // as "2,2".
                if (!request.AllowMultiple) numberedSelections = [numberedSelections[0]];
                return UserAnswer.From(null, numberedSelections.Distinct()
                    .Select(n => request.Options[n - 1].Label).ToList());
            }

            // Each token must equal some label, ignoring case; a single unknown token rejects the
            // whole line here.
            var selections = tokens.Select(token =>
                request.Options.FirstOrDefault(o => string.Equals(o.Label, token, StringComparison.OrdinalIgnoreCase))).ToList();
            if (selections.Count > 0 && selections.All(o => o is not null))
            {
                var labels = selections.Select(o => o!.Label).ToList();
                if (!request.AllowMultiple) labels = [labels[0]];
                return UserAnswer.From(null, labels);
            }
        }
        // Text that matched nothing is returned as-is as free text when the request allows it.
        if (request.AllowFreeText) return UserAnswer.From(trimmed, null);
        // Otherwise the answer carries no selection, only a note telling the asker to proceed on
        // its own stated assumption.
        return new UserAnswer(false, null, [],
            "The answer did not match an option and the question does not allow free text. Decide yourself, state your assumption, and continue.");
    }
}
