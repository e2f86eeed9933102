/*
 * Pure functions that move personal-action operations through their states and decide whether
 * text, rules and authority permit work. Every transition returns a modified copy made with a
 * record `with` expression, increments Revision and stamps UpdatedAt, so callers must persist the
 * returned value. Lease marks an operation as taken for two minutes. Complete records an outcome
 * and, for repeated uncertain external outcomes, sets an exponential retry time in LeaseUntil. The
 * assignment check combines regex prohibition tests with clause splitting. The rule checks work
 * out quiet hours and snoozes in UTC.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>Personal-action state transitions and assignment policy.</summary>
public static partial class PersonalAssistancePolicy
{
    /// <summary>
    /// Done, Superseded, Cancelled and Expired are terminal; Leased, Approved and
    /// UncertainExternalOutcome are not.
    /// </summary>
    public static bool IsTerminal(PersonalActionState state) => state is
        PersonalActionState.Done or PersonalActionState.Superseded or PersonalActionState.Cancelled or PersonalActionState.Expired;

    /// <summary>
    /// The current state is not checked. A lease taken at 10:00 with revision 4 returns revision 5,
    /// owned by `owner` until 10:02.
    /// </summary>
    public static PersonalActionOperation Lease(PersonalActionOperation operation, DateTimeOffset now, Guid owner)
        => operation with
        {
            State = PersonalActionState.Leased,
            Revision = operation.Revision + 1,
            LeaseOwner = owner,
            LeaseUntil = now.AddMinutes(2),
            UpdatedAt = now
        };

    public static PersonalActionOperation Complete(
        PersonalActionOperation operation,
        PersonalActionState state,
        string outcome,
        string? targetFingerprint,
        DateTimeOffset now,
        int? uncertainLimit)
    {
        // For Cancelled or Expired results the body and recipient are cleared and the title and
        // reason are replaced by fixed text.
        var preserveEvidence = state is PersonalActionState.Cancelled or PersonalActionState.Expired;
        // The previous count is capped at 1000 before adding one, so the counter never exceeds
        // 1001. Any other resulting state resets it to 0.
        var uncertainCount = state == PersonalActionState.UncertainExternalOutcome
            ? Math.Min(operation.ConsecutiveUncertainOutcomes, 1000) + 1
            : 0;
        // A null limit never exhausts, and the limit is raised to at least 1. With a limit of 3,
        // the third consecutive uncertain outcome gives a count of 3, which exhausts it.
        var exhausted = uncertainLimit is { } limit && uncertainCount >= Math.Max(1, limit);
        // LeaseUntil doubles as the retry time. It is null when the count is 0, MaxValue once
        // exhausted, and otherwise now plus 2^min(6,count) minutes capped at 60: a count of 1
        // gives 2 minutes, 5 gives 32, and 6 gives 64, which is capped to 60. The lease owner is
        // always cleared.
        return operation with
        {
            State = state,
            Outcome = exhausted
                ? outcome + " Automatic retries stopped after repeated unchanged failures; inspect the local target before resuming."
                : outcome,
            TargetFingerprint = targetFingerprint ?? operation.TargetFingerprint,
            Revision = operation.Revision + 1,
            LeaseOwner = null,
            LeaseUntil = uncertainCount == 0
                ? null
                : exhausted
                    ? DateTimeOffset.MaxValue
                    : now.AddMinutes(Math.Min(60, Math.Pow(2, Math.Min(6, uncertainCount)))),
            ConsecutiveUncertainOutcomes = uncertainCount,
            UpdatedAt = now,
            Body = preserveEvidence ? null : operation.Body,
            Why = preserveEvidence ? "Source unavailable or assignment withdrawn." : operation.Why,
            Title = preserveEvidence ? "Source-backed action" : operation.Title,
            Recipient = preserveEvidence ? null : operation.Recipient
        };
    }

    /// <summary>
    /// `\b` lets a prohibition match anywhere in the text, so "please never remind me" blocks the
    /// assignment.
    /// </summary>
    [GeneratedRegex(@"\b(do\s+not|don't|never)\s+(create|add|save|set|make|remind)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Prohibition { get; }

    /// <summary>
    /// Draft actions are checked against this narrower verb set instead of Prohibition.
    /// </summary>
    [GeneratedRegex(@"\b(do\s+not|don't|never)\s+(draft|prepare|save)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DraftProhibition { get; }

    /// <summary>
    /// Anchored at the start of a clause, so only clauses that open with a reporting phrase or a
    /// question or lookup word count as non-instructional.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:they\s+said|the\s+(?:message|email|source)\s+(?:says|said)|quote:)|(?:what|why|when|who|where|explain|show|find|summarize)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex NonInstructionalClause { get; }

    /// <summary>
    /// The text is split on sentence punctuation followed by whitespace, on semicolons, and on the
    /// connecting words "and", "then", "and then" and "but". "What is due? Remind me Friday" yields
    /// "Remind me Friday", which fails NonInstructionalClause, so the text is an assignment.
    /// </summary>
    public static bool IsAssignment(string text, PersonalActionKind kind)
        => !string.IsNullOrWhiteSpace(text)
            && (kind == PersonalActionKind.Draft ? !DraftProhibition.IsMatch(text.Trim()) : !Prohibition.IsMatch(text.Trim()))
            // Text made up only of questions or quoted source text is evidence,
            // not an assignment.
            && !Regex.Split(text.Trim(), @"(?:[.!?;]\s+|\s+(?:and\s+then|and|then|but)\s+)", RegexOptions.IgnoreCase)
                .All(clause => NonInstructionalClause.IsMatch(clause.Trim()));

    /// <summary>
    /// The same four inputs always produce the same Guid: the first 16 bytes of a SHA-256 hash over
    /// a versioned prefix string with the profile formatted without hyphens.
    /// </summary>
    public static Guid OperationId(Guid profile, string assignment, string obligation, PersonalActionKind kind)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes($"personal-action-v1:{profile:N}:{assignment}:{obligation}:{kind}"))[..16]);

    /// <summary>
    /// Dispatch requires unrevoked authority whose profile, assignment and revision all equal those
    /// captured on the operation, the operation's source account in the current account list, and
    /// an Approved or UncertainExternalOutcome state.
    /// </summary>
    public static bool CanDispatch(PersonalActionOperation operation, PersonalActionAuthority current)
        => !current.Revoked
            && current.ProfileId == operation.Authority.ProfileId
            && current.AssignmentId == operation.Authority.AssignmentId
            && current.Revision == operation.Authority.Revision
            && current.AccountIds.Contains(operation.SourceAccountId)
            && operation.State is PersonalActionState.Approved or PersonalActionState.UncertainExternalOutcome;

    /// <summary>
    /// A rule that is disabled, revoked or still snoozed counts as quiet at any time. A missing or
    /// zero-length window never makes it quiet.
    /// </summary>
    public static bool IsQuiet(PersonalAssistanceRule rule, DateTimeOffset now)
    {
        if (!rule.Enabled || rule.Authority.Revoked || (rule.SnoozedUntil is { } until && until > now))
        {
            return true;
        }

        if (rule.QuietStartUtc is not { } start || rule.QuietEndUtc is not { } end || start == end)
        {
            return false;
        }

        var time = TimeOnly.FromDateTime(now.UtcDateTime);
        // Windows that wrap past midnight use OR. For 22:00–06:00, 23:00 and 05:59 are quiet, and
        // 06:00 is not, because the end is exclusive.
        return start < end ? time >= start && time < end : time >= start || time < end;
    }

    /// <summary>
    /// Starts from the snooze end if it lies in the future, otherwise from now, and then moves past
    /// a quiet window that covers that moment.
    /// </summary>
    public static DateTimeOffset NextEligibleAt(PersonalAssistanceRule rule, DateTimeOffset now)
    {
        var candidate = rule.SnoozedUntil is { } until && until > now ? until : now;
        if (rule.QuietEndUtc is not { } end)
        {
            return candidate;
        }

        // The probe clears the disabled, snooze and revoked conditions so that IsQuiet tests only
        // the time window.
        var probe = rule with { Enabled = true, SnoozedUntil = null, Authority = rule.Authority with { Revoked = false } };
        if (IsQuiet(probe, candidate))
        {
            var next = new DateTimeOffset(candidate.UtcDateTime.Date.Add(end.ToTimeSpan()), TimeSpan.Zero);
            // The window end placed on the candidate's UTC date may already have passed. For
            // 22:00–06:00 and a candidate of 23:30, 06:00 that day is earlier, so the result is
            // 06:00 the next day, while a candidate of 02:00 gets 06:00 the same day.
            candidate = next > candidate ? next : next.AddDays(1);
        }
        return candidate;
    }

    /// <summary>
    /// A changed target always supersedes. Otherwise the status must match one of the four listed
    /// strings exactly, case-sensitively, to cancel, and any other status also supersedes.
    /// </summary>
    public static PersonalActionState AfterSourceChange(string status, bool targetChanged)
        => targetChanged ? PersonalActionState.Superseded
            : status is "settled" or "cancelled" or "superseded" or "removed" ? PersonalActionState.Cancelled
            : PersonalActionState.Superseded;
}
