/*
 * Bridges the optionally registered CodingHooks service into each stage of a conversation, turning
 * hook outcomes into plain results and lists of warning strings. Each method resolves CodingHooks
 * from the service provider and returns a neutral result when none is registered. Only the prompt
 * hook can block a message or add context to it; the other hooks just report warnings. Hook
 * failures become warning text instead of exceptions. Each hook also receives the repository root
 * from CodingOptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Coding.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Extensions;

namespace MileVan.Hosting.Extensions;

/// <summary>
/// LaneMessage is the text to send on. When not blocked, it is the message as rebuilt by
/// CodingHooks.WithContext; when blocked, it is the original message, and Reason carries the hook's
/// explanation.
/// </summary>
public sealed record PromptHookResult(
    bool Blocked,
    string LaneMessage,
    string? Reason,
    IReadOnlyList<string> Warnings);

public static class MileVanTurnHooks
{
    /// <summary>
    /// With no CodingHooks registered, the message passes through unchanged with no warnings.
    /// </summary>
    public static async Task<PromptHookResult> BeforePromptAsync(
        IServiceProvider services,
        string conversationId,
        string message,
        CancellationToken ct)
    {
        var hooks = services.GetService<CodingHooks>();
        if (hooks is null)
            return new PromptHookResult(false, message, null, Array.Empty<string>());
        CodingHookOutcome outcome;
        try
        {
            outcome = await hooks.UserPromptSubmitAsync(
                    conversationId, message, RepositoryRoot(services), ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the turn stops, instead of becoming a warning like other
            // failures.
            throw;
        }
        catch (Exception exception)
        {
            // A failing hook does not block: the original message goes ahead with one warning
            // attached.
            return new PromptHookResult(
                false,
                message,
                null,
                new[] { "UserPromptSubmit hooks could not be loaded: " + exception.Message });
        }

        // Warnings from the outcome are passed on whether or not the prompt was blocked.
        return outcome.Blocked
            ? new PromptHookResult(true, message, outcome.Reason, outcome.Warnings)
            : new PromptHookResult(
                false,
                CodingHooks.WithContext(message, outcome),
                null,
                outcome.Warnings);
    }

    /// <summary>
    /// Stop hooks get CancellationToken.None, so they still run after a cancelled turn. Any
    /// exception here, including a cancellation, is turned into a single warning.
    /// </summary>
    public static async Task<IReadOnlyList<string>> AfterTurnAsync(
        IServiceProvider services,
        string conversationId,
        bool completed,
        bool cancelled,
        string? error)
    {
        var hooks = services.GetService<CodingHooks>();
        if (hooks is null) return Array.Empty<string>();
        try
        {
            var outcome = await hooks.StopAsync(
                conversationId,
                RepositoryRoot(services),
                completed,
                cancelled,
                error,
                CancellationToken.None).ConfigureAwait(false);
            return outcome.Warnings;
        }
        catch (Exception exception)
        {
            return new[] { "Stop hooks could not run: " + exception.Message };
        }
    }

    public static async Task<SessionStartHookResult> SessionStartAsync(
        IServiceProvider services,
        string conversationId,
        string source,
        CancellationToken ct = default)
    {
        try
        {
            // The service lookup sits inside the try, so a failure while resolving the hooks also
            // becomes a warning rather than an exception.
            var hooks = services.GetService<CodingHooks>();
            if (hooks is null) return SessionStartHookResult.None;
            var outcome = await hooks.SessionStartAsync(
                conversationId,
                source,
                RepositoryRoot(services),
                ct).ConfigureAwait(false);
            return new SessionStartHookResult(
                CodingHooks.SessionContext(outcome),
                outcome.Warnings);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The when filter matches only if the caller's own token was cancelled. An
            // OperationCanceledException from any other source falls through to the general catch
            // and is reported as a warning.
            return SessionStartHookResult.None;
        }
        catch (Exception exception)
        {
            return new SessionStartHookResult(
                null,
                new[] { "SessionStart hooks could not run: " + exception.Message });
        }
    }

    /// <summary>
    /// This method and the three hook wrappers below share Informational, passing the hook name
    /// that is used in warning text.
    /// </summary>
    public static Task<IReadOnlyList<string>> SessionEndAsync(
        IServiceProvider services,
        string conversationId,
        string reason,
        CancellationToken ct = default) =>
        Informational(
            services,
            "SessionEnd",
            hooks => hooks.SessionEndAsync(
                conversationId,
                reason,
                RepositoryRoot(services),
                ct),
            ct);

    public static Task<IReadOnlyList<string>> SubagentStopAsync(
        IServiceProvider services,
        AgentRecord record,
        CancellationToken ct = default) =>
        Informational(
            services,
            "SubagentStop",
            hooks => hooks.SubagentStopAsync(
                record.Id,
                record.ParentId,
                record.Title,
                record.State.ToString(),
                record.Result,
                record.Error,
                RepositoryRoot(services),
                ct),
            ct);

    public static Task<IReadOnlyList<string>> PreCompactAsync(
        IServiceProvider services,
        string conversationId,
        string reason,
        CancellationToken ct = default) =>
        Informational(
            services,
            "PreCompact",
            hooks => hooks.PreCompactAsync(
                conversationId,
                reason,
                RepositoryRoot(services),
                ct),
            ct);

    public static Task<IReadOnlyList<string>> NotificationAsync(
        IServiceProvider services,
        string conversationId,
        string kind,
        string message,
        CancellationToken ct = default) =>
        Informational(
            services,
            "Notification",
            hooks => hooks.NotificationAsync(
                conversationId,
                kind,
                message,
                RepositoryRoot(services),
                ct),
            ct);

    /// <summary>
    /// Runs a hook for its warnings only. For example, name "PreCompact" and an exception message
    /// "x" produce the warning "PreCompact hooks could not run: x".
    /// </summary>
    private static async Task<IReadOnlyList<string>> Informational(
        IServiceProvider services,
        string name,
        Func<CodingHooks, Task<CodingHookOutcome>> run,
        CancellationToken ct)
    {
        try
        {
            var hooks = services.GetService<CodingHooks>();
            if (hooks is null) return Array.Empty<string>();
            var outcome = await run(hooks).ConfigureAwait(false);
            return outcome.Warnings;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Array.Empty<string>();
        }
        catch (Exception exception)
        {
            return new[] { name + " hooks could not run: " + exception.Message };
        }
    }

    /// <summary>
    /// Returns null when IOptions&lt;CodingOptions&gt; is not registered. The ?. guards only the
    /// missing service, not the Value it wraps.
    /// </summary>
    private static string? RepositoryRoot(IServiceProvider services) =>
        services.GetService<Microsoft.Extensions.Options.IOptions<CodingOptions>>()
            ?.Value.RepositoryRoot;
}

public sealed record SessionStartHookResult(
    string? Context,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// A single shared instance with no context and no warnings, returned when no hooks are
    /// registered or the caller cancels.
    /// </summary>
    public static SessionStartHookResult None { get; } =
        new(null, Array.Empty<string>());
}
