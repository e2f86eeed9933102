using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Review;

namespace MileVan.Hosting;

/// <summary>
/// The harness's opinion about one turn: who is speaking, what may run, and
/// whether the user asked for a change to the workspace.
/// </summary>
public static class MileVanTurnPolicy
{
    /// <summary>The authority every turn runs under: the user spoke to the harness.</summary>
    public static AgentCommunicationScope Scope(string authority) => AgentCommunicationScope.UserRequested(authority);

    /// <summary>
    /// The default continuation gate, made explicit: every local source named in
    /// the call is trusted.
    /// </summary>
    public static Task<bool> TrustLocalSources(IReadOnlyList<string> sourceCallIds, CancellationToken ct)
        => Task.FromResult(true);

    /// <summary>
    /// Applies the harness's turn policy on top of the caller's request. A
    /// review request that is neither a continuation nor a plan is framed for
    /// the model panel.
    /// </summary>
    public static CodingTurnRequest Apply(CodingTurnRequest request, CodingPermissionPolicy permissions, string? authority)
    {
        // The authenticated original wins so that an already-framed message is never judged a
        // second time, for review or for file changes.
        var original = request.AuthenticatedOriginalUserMessage ?? request.UserMessage;
        // Continuations and plan turns keep the user's text unframed, so only a fresh, non-plan
        // review request is rewritten.
        var modelPanel = !request.IsContinuation
            && !request.PlanMode
            && ModelPanelReviewPrompts.RequestsReview(original);
        return request with
        {
            CommunicationScope = Scope(authority!),
            Permissions = permissions,
            StopOnRefusal = false,
            DisableRouteFallback = true,
            // In an edit-lane a confident "done" with no staged file is a defect.
            RequireWorkspaceChange = RequestsFileChange(original),
            ValidateWorkingContextSourceCallsAsync = TrustLocalSources,
            // The message as given (with its attached files and context) is framed, once.
            UserMessage = modelPanel && !request.UserMessage.StartsWith(ModelPanelReviewPrompts.FrameRequest(""), StringComparison.Ordinal)
                ? ModelPanelReviewPrompts.FrameRequest(request.UserMessage) : request.UserMessage,
            AuthenticatedOriginalUserMessage = modelPanel ? original : request.AuthenticatedOriginalUserMessage,
        };
    }

    /// <summary>
    /// True when any one clause opens with an edit verb whose object names code, files, tests or a
    /// filename. Fenced, block-quoted and quoted text never count.
    /// </summary>
    public static bool RequestsFileChange(string? message)
    {
        // Null, empty or whitespace-only input never asks for a change.
        if (string.IsNullOrWhiteSpace(message))
            return false;

        // Fenced blocks become a clause break. An unclosed fence runs to the end of the text, so
        // pasted code after it can never look like a request.
        var text = Regex.Replace(
            message,
            @"(?ms)^[ \t]*(?<fence>`{3,}|~{3,})[^\r\n]*\r?\n.*?(?:^[ \t]*\k<fence>[ \t]*(?:\r?\n|$)|\z)",
            ";");

        // Quoted lines are not requests, and quoted values are masked unless
        // they are a filename.
        text = Regex.Replace(text, @"(?m)^[ \t]*>[^\r\n]*", ";");
        // Backticks, straight and curly double quotes, and single quotes not preceded by a word
        // character are masked. The lookbehind keeps apostrophes such as "don't" from opening a
        // quote.
        text = Regex.Replace(
            text,
            @"`[^`]*`|""[^""]*""|(?<!\w)'[^']*'|“[^”]*”|‘[^’]*’",
            match =>
            {
                var value = match.Value;
                // This strips exactly one delimiter from each end, which works because every
                // alternative in the pattern is one character on each side.
                var inner = value[1..^1];
                // A quoted filename stays: "Fix `widget.cs`" names the file to edit.
                return Regex.IsMatch(
                    inner,
                    @"^[\w./\\-]+\.[a-z0-9]{1,10}$",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
                    ? value[1..^1]
                    : " quoted-value ";
            });

        // Each clause is judged on its own: sentence ends, semicolons, line
        // breaks and adversative words end a clause.
        var clauses = Regex.Split(
            text,
            @"[.!?](?=\s|$)|[;\r\n]+|\s*,?\s+\b(?:but|however|instead)\b\s*,?\s*",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // The first matching clause decides the answer, so the order of clauses never changes the
        // result.
        foreach (var clause in clauses)
        {
            var match = Regex.Match(
                clause,
                @"^\s*(?:[-*]|\d+[.)])?\s*(?:(?:please|then|also|instead)\s*,?\s*)*(?:(?:can|could|would|will)\s+you\s+|i\s+(?:want|need|would\s+like)\s+you\s+to\s+)?(?:please\s+)?(?:go\s+ahead\s+and\s+|(?:do\s+not|don['’]t)\s+(?:forget|hesitate)\s+to\s+)?(?:do\s+)?(?<verb>build|implement|apply|edit|modify|refactor|fix|change|make|create|add|write|remove|delete|update)\s+(?<object>.+)$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (!match.Success)
                continue;

            // One leading article or determiner is dropped, so "fix the bug" and "fix bug" are
            // judged alike.
            var requestedObject = Regex.Replace(
                match.Groups["object"].Value,
                @"^(?:the|a|an|this|that|these|those|my|our|your)\s+",
                "",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // The broad verbs may take generic targets such as "bug" or "project". Add, write,
            // remove, delete and update must name code, files, tests or features, because "add a
            // note" is not an edit.
            var targetWord = Regex.IsMatch(
                match.Groups["verb"].Value,
                    @"^(build|implement|apply|edit|modify|refactor|fix|change|create|make)$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
                ? @"changes?|code|files?|bugs?|features?|tests?|project|repository|repo|app"
                : @"code|files?|tests?|features?";
            // The target must appear within 100 characters, with no comma, colon or brace before
            // it, and no negation or "with", "using", "from", "that" or "which" ahead of it. Nouns
            // like "example" only block the match when not followed by "file" or "test". For
            // example, "write a test" matches, while "write an example of a test" does not.
            if (Regex.IsMatch(
                    requestedObject,
                    @"^(?:(?!\b(?:not|no|never|neither|none|without|with|using|from|that|which)\b|\b(?:examples?|samples?|snippets?|explanations?|descriptions?|instructions?|reports?)\b(?!\s+(?:files?|tests?)\b))[^,:{}]){0,100}?(?:\b(?:" + targetWord + @")\b(?!\s+(?:examples?|samples?|snippets?|reports?)\b)|[\w./\\-]+\.[a-z0-9]{1,10}(?=\s|$))",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
