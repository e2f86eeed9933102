using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Routing;

/// <summary>The turn was put on a lane; <paramref name="Attempt"/> counts from 1.</summary>
public sealed record CodingLaneSelected(string TurnId, CodingLane Lane, int Attempt) : TurnEvent(TurnId)
{
    /// <summary>The lane waits for the person to confirm a requested route switch before it runs.</summary>
    public bool AwaitingSwitchConfirmation { get; init; }
}

/// <summary>The turn moved from one lane to another, and why.</summary>
public sealed record CodingLaneHandOff(string TurnId, CodingLane From, CodingLane To, string Reason) : TurnEvent(TurnId);

/// <summary>A lane was passed over, and why.</summary>
public sealed record CodingLaneSkipped(string TurnId, CodingLane Lane, string Reason) : TurnEvent(TurnId);

/// <summary>Something a lane reports along the way (a diagnostic, a reach notice), by lane name.</summary>
public sealed record CodingLaneNotice(string TurnId, string Lane, string Message, string? Details) : TurnEvent(TurnId);

/// <summary>Every lane the turn could use was tried or skipped; <paramref name="ReassessModel"/> is false when no
/// lane ran or hand-off was off, so the exhaustion says nothing about the chosen model.</summary>
public sealed record CodingLanesExhausted(string TurnId, string Reason, bool ReassessModel = true) : TurnEvent(TurnId);

/// <summary>The repository's acceptance checks ran on the turn's result.</summary>
public sealed record CodingAcceptanceEvaluated(string TurnId, CodingAcceptanceResult Result) : TurnEvent(TurnId);

/// <summary>An execution limit stopped the turn.</summary>
public sealed record CodingTurnLimitReached(string TurnId, string Reason) : TurnEvent(TurnId);

/// <summary>Periodic progress: elapsed time, phase, the lane at work and tokens reported so far.</summary>
public sealed record CodingTurnProgress(
    string TurnId, string? Lane, string Phase, TimeSpan Elapsed, long? ReportedTokens) : TurnEvent(TurnId);

/// <summary>Second opinions on the job were obtained from other lanes; a continuation of the job does not ask again.</summary>
public sealed record CodingOpinionsObtained(string TurnId) : TurnEvent(TurnId);
