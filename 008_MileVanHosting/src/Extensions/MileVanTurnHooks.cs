/*
 * Runs the workspace-resolved CodingHooks lifecycle events for a conversation, each in that
 * conversation's working folder. Every entry point first looks up CodingHooks and returns an empty
 * result when none is registered. It then resolves the folder through RepositoryRootAsync and
 * invokes the matching hook. Prompt submission can block the prompt or add context to the message,
 * and session start returns context. SessionEnd, SubagentStop, PreCompact and Notification go
 * through Informational and return only warnings. Failures become warnings or block reasons
 * instead of exceptions. Cancellation is rethrown only on the prompt path, and on the other paths
 * only a cancellation of the caller's own token is absorbed quietly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MileVan.Hosting.Extensions;

/// <summary>Result of the prompt-submission hooks: whether the prompt was blocked, the message to send
/// on, the block reason, and any warnings.</summary>
public sealed record PromptHookResult(bool Blocked, string LaneMessage, string? Reason, IReadOnlyList<string> Warnings);

/// <summary>Dispatches workspace-resolved CodingHooks around the agent loop: prompt submission may block
/// or inject context; the other lifecycle events only report warnings.</summary>
public static class MileVanTurnHooks
{
    public static async Task<PromptHookResult> BeforePromptAsync(IServiceProvider services, string conversationId,
        string message,
        CancellationToken ct, CodingWorkspace? expectedWorkspace = null)
    {
        var hooks = services.GetService<CodingHooks>();
        // Without hooks, the message passes through unchanged and nothing is blocked.
        if (hooks is null) return new PromptHookResult(false, message, null, Array.Empty<string>());
        string cwd;
        CodingHookOutcome outcome;
        // If the folder cannot be resolved (deleted task, missing folder, changed checkout), the
        // prompt is blocked and the exception message becomes the reason. Cancellation still
        // propagates.
        try { cwd = await RepositoryRootAsync(services, conversationId, expectedWorkspace, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        { return new PromptHookResult(true, message, ex.Message, Array.Empty<string>()); }
        try
        {
            // By contrast, a failure inside the hooks themselves does not block. The original
            // message goes on, carrying a single warning.
            outcome = await hooks.UserPromptSubmitAsync(conversationId, message, cwd, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new PromptHookResult(false, message, null,
                new[] { "UserPromptSubmit hooks could not be loaded: " + ex.Message });
        }
        // A blocked outcome keeps the original message. Otherwise CodingHooks.WithContext merges
        // the hooks' context into the message that is sent on.
        return outcome.Blocked
            ? new PromptHookResult(true, message, outcome.Reason, outcome.Warnings)
            : new PromptHookResult(false, CodingHooks.WithContext(message, outcome), null, outcome.Warnings);
    }

    public static async Task<IReadOnlyList<string>> AfterTurnAsync(
        IServiceProvider services, string conversationId, bool completed, bool cancelled, string? error,
        CodingWorkspace? expectedWorkspace = null)
    {
        var hooks = services.GetService<CodingHooks>();
        if (hooks is null) return Array.Empty<string>();
        try
        {
            // Both calls use CancellationToken.None, so Stop hooks still run after a cancelled
            // turn. Any exception, including a cancellation, becomes a warning.
            var cwd = await RepositoryRootAsync(services, conversationId, expectedWorkspace, CancellationToken.None).ConfigureAwait(false);
            var outcome = await hooks.StopAsync(conversationId, cwd, completed, cancelled, error, CancellationToken.None).ConfigureAwait(false);
            return outcome.Warnings;
        }
        catch (Exception ex) { return new[] { "Stop hooks could not run: " + ex.Message }; }
    }

    /// <summary>Runs the SessionStart hooks in the task's working directory and returns their context.
    /// Failures become warnings; a cancelled load returns no context.</summary>
    public static async Task<SessionStartHookResult> SessionStartAsync(
        IServiceProvider services, string conversationId, string source,
        CancellationToken ct = default,
        CodingWorkspace? expectedWorkspace = null)
    {
        // A cancellation caught here returns no context and no warning only if the caller's token
        // fired. A cancellation from any other source becomes a warning like other failures.
        try
        {
            var hooks = services.GetService<CodingHooks>();
            if (hooks is null) return SessionStartHookResult.None;
            var cwd = await RepositoryRootAsync(services, conversationId, expectedWorkspace, ct).ConfigureAwait(false);
            var outcome = await hooks.SessionStartAsync(conversationId, source, cwd, ct).ConfigureAwait(false);
            return new SessionStartHookResult(CodingHooks.SessionContext(outcome), outcome.Warnings);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return SessionStartHookResult.None; }
        catch (Exception ex) { return new SessionStartHookResult(null, new[] { "SessionStart hooks could not run: " + ex.Message }); }
    }


    public static Task<IReadOnlyList<string>> SessionEndAsync(IServiceProvider services,
        string conversationId, string reason,
        CancellationToken ct = default,
        CodingWorkspace? expectedWorkspace = null) =>
        Informational(services, conversationId, "SessionEnd",
            (hooks, cwd) => hooks.SessionEndAsync(conversationId, reason, cwd, ct), ct, expectedWorkspace);

    /// <summary>
    /// The record's Id is used as the conversation id. When the agent has a worktree, a workspace
    /// built from its WorkingRoot is passed as the expected workspace, so the resolved checkout is
    /// checked against the child's folder.
    /// </summary>
    public static Task<IReadOnlyList<string>> SubagentStopAsync(IServiceProvider services,
        AgentRecord record, CancellationToken ct = default) =>
        Informational(services, record.Id, "SubagentStop",
            (hooks, cwd) => hooks.SubagentStopAsync(record.Id, record.ParentId, record.Title, record.State.ToString(),
                record.Result, record.Error, cwd, ct), ct, record.Worktree is { } child
                    ? new CodingWorkspace { RepositoryRoot = child.WorkingRoot }
                    : null);

    public static Task<IReadOnlyList<string>> PreCompactAsync(IServiceProvider services,
        string conversationId, string reason, CancellationToken ct = default) =>
        Informational(services, conversationId, "PreCompact",
            (hooks, cwd) => hooks.PreCompactAsync(conversationId, reason, cwd, ct), ct);

    public static Task<IReadOnlyList<string>> NotificationAsync(IServiceProvider services,
        string conversationId, string kind, string message, CancellationToken ct = default) =>
        Informational(services, conversationId, "Notification",
            (hooks, cwd) => hooks.NotificationAsync(conversationId, kind, message, cwd, ct), ct);

    /// <summary>
    /// The shared path for hooks that can only report. It returns the hook's warnings, an empty
    /// list when the caller cancels, or one "&lt;name&gt; hooks could not run" warning for any
    /// other failure.
    /// </summary>
    private static async Task<IReadOnlyList<string>> Informational(IServiceProvider services,
        string conversationId, string name,
        Func<CodingHooks, string, Task<CodingHookOutcome>> run, CancellationToken ct,
        CodingWorkspace? expectedWorkspace = null)
    {
        try
        {
            var hooks = services.GetService<CodingHooks>();
            if (hooks is null) return Array.Empty<string>();
            var cwd = await RepositoryRootAsync(services, conversationId, expectedWorkspace, ct).ConfigureAwait(false);
            return (await run(hooks, cwd).ConfigureAwait(false)).Warnings;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Array.Empty<string>(); }
        catch (Exception ex) { return new[] { $"{name} hooks could not run: " + ex.Message }; }
    }

    /// <summary>
    /// Checks run in order: resolve the workspace, reject a deleted task, reject a missing folder,
    /// then reject a mismatch with the expected workspace. Each rejection throws
    /// TaskWorktreeUnavailableException, which callers turn into a block reason or a warning.
    /// </summary>
    private static async Task<string> RepositoryRootAsync(IServiceProvider services, string conversationId,
        CodingWorkspace? expectedWorkspace, CancellationToken ct)
    {
        // The resolver and data paths are taken from a scope created here, and that scope is
        // disposed when the method returns.
        using var scope = services.CreateScope();
        var scoped = scope.ServiceProvider;
        var resolver = scoped.GetService<ICodingWorkspaceResolver>();
        // Without a resolver, nothing is checked. The expected workspace's root wins, then the
        // configured repository root.
        if (resolver is null)
            return expectedWorkspace?.FullRoot
                ?? scoped.GetService<IOptions<CodingOptions>>()?.Value.RepositoryRoot;
        var workspace = await resolver.ResolveAsync(conversationId, ct).ConfigureAwait(false);
        var paths = scoped.GetService<MileVanDataPaths>();
        // The deleted check runs before the folder check, so a deleted task reports deletion even
        // though its folder is also gone.
        if (paths is not null && WorkspaceSessionCatalog.IsDeleted(paths, conversationId))
            throw new TaskWorktreeUnavailableException("The task was deleted.");
        if (workspace is null || !Directory.Exists(workspace.FullRoot))
            throw new TaskWorktreeUnavailableException("The task's working folder is unavailable.");
        // Both the TaskWorktree value and the root must match. Roots are compared after trailing
        // separators are trimmed, and without case on Windows, so "C:\repo\" matches "c:\repo"
        // there but "/repo" and "/Repo" differ elsewhere.
        if (expectedWorkspace is not null && (workspace.TaskWorktree != expectedWorkspace.TaskWorktree ||
            !string.Equals(Path.TrimEndingDirectorySeparator(workspace.FullRoot),
                Path.TrimEndingDirectorySeparator(expectedWorkspace.FullRoot),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
            throw new TaskWorktreeUnavailableException("The task's recorded checkout changed. Reopen the task before continuing.");
        // After a successful match, the expected workspace's own path string is returned when one
        // was given.
        return expectedWorkspace?.FullRoot ?? workspace.FullRoot;
    }
}

public sealed record SessionStartHookResult(string? Context, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// A shared empty result with no context and no warnings, used when there are no hooks or the
    /// caller cancelled.
    /// </summary>
    public static SessionStartHookResult None { get; } = new(null, Array.Empty<string>());
}
