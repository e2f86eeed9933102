namespace SydeTor.Coding.Actions;

/// <summary>A lane, provider or model an action pins for its AI steps; unset parts fall back to the launching chat's.</summary>
public sealed record CodingActionModelOverride(string? Lane = null, string? Provider = null, string? Model = null);

/// <summary>One AI step of an action: the prompt, the text it works on, and the routes to answer with.</summary>
public sealed record CodingActionLlmRequest(
    string Prompt,
    string? Input = null,
    int MaxTokens = 1024,
    string? SessionLane = null,
    string? SessionModel = null,
    CodingActionModelOverride? ActionOverride = null);

/// <summary>Answers an action's AI step through the host's model router.</summary>
public interface ICodingActionLlmCallback
{
    Task<string> CompleteAsync(CodingActionLlmRequest request, CancellationToken ct = default);
}

/// <summary>The lane and model the session that launched an action is using.</summary>
public interface ICodingActionSessionRouteResolver
{
    (string? LaneName, string? ModelName) Resolve(string sessionId);
}

/// <summary>A background command an action started: its shell id, name and folder.</summary>
public sealed record CodingActionBackgroundStartResult(string ShellId, string? Name, string WorkingDirectory);

/// <summary>Starts and stops an action's background commands in the host's background shells, under the run's owner.</summary>
public interface ICodingActionBackgroundStarter
{
    Task<CodingActionBackgroundStartResult> StartAsync(string ownerId, string? name, string command, string workingDirectory, bool replaceExisting, CancellationToken ct = default);

    Task<bool> StopAsync(string ownerId, string shellId, CancellationToken ct = default);

    bool IsRunning(string ownerId, string shellId);
}
