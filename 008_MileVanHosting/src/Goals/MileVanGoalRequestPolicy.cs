using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.Budgets;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;

namespace MileVan.Hosting.Goals;

/// <summary>
/// Enriches autonomous goal turns with operating rules. The host owns this
/// decision; SydeTor remains agnostic of prompt policy and of hosted apps.
/// </summary>
internal sealed class MileVanGoalRequestPolicy(
    IServiceProvider services,
    IConfiguration configuration,
    ICodingWorkspaceResolver workspaces,
    AppPreferencesStore preferences) : ICodingGoalRequestPolicy
{
    /// <summary>
    /// Order matters: permissions, enrichment, fallback preference, then route restriction, so
    /// restrictions see the final prompt and fallback flags.
    /// </summary>
    public async Task<CodingTurnRequest> PrepareAsync(
        CodingTurnRequest request,
        CancellationToken ct = default)
    {
        // Goal workers get no durable-operation asker. If this turn crosses an
        // UntrustedInput boundary, a required asker fail-closes rather than
        // prompting into an expired, unattended desktop notification.
        var permissionRules = new CodingPermissionRules();
        // Reload and bind happen under one lock so concurrent turns never bind from a
        // half-reloaded configuration. Each turn picks up edited permission rules.
        lock (configuration)
        {
            (configuration as IConfigurationRoot)?.Reload();
            configuration.GetSection("Coding").GetSection("Permissions").Bind(permissionRules);
        }
        // The turn runs under the stricter of its own mode (Shared when absent) and the user's
        // preference, so a request cannot loosen the preference.
        var permissionMode = CodingPermissionPolicy.Stricter(
            request.Permissions?.Mode ?? CodingPermissionMode.Shared,
            preferences.Current.Mode);
        request = await MileVanPermissions.BindTaskTurnAsync(
            request, permissionMode, services, workspaces,
            permissionRules, cancellationToken: ct).ConfigureAwait(false);
        // Preserve the durable goal instruction after any other policy changes
        // the prompt. It is diagnostic continuity evidence, not model context.
        request = request with
        {
            AuthenticatedOriginalUserMessage =
                request.AuthenticatedOriginalUserMessage ?? request.UserMessage
        };
        // Enrichers run in sequence, each seeing the previous prompt. Only UserMessage is taken
        // from each result; any other field it changes is ignored.
        foreach (var enricher in services.GetServices<ICodingGoalRequestEnricher>())
        {
            var prepared = await enricher.EnrichAsync(request, ct).ConfigureAwait(false);
            // The enricher prepares an operationally grounded request. A goal may
            // keep its user-authored contract, scope and verifier authority.
            request = request with { UserMessage = prepared.UserMessage };
        }
        // A leased goal has no caller in the room to answer a handoff prompt.
        // The fallback policies decide handoff and local fallback preference.
        CodingGoalRouteRestriction? requiredRoute = null;
        // The last non-null fallback answer wins for both flags.
        foreach (var fallback in services.GetServices<ICodingGoalFallbackPolicy>())
        {
            var local = await fallback.ResolveFallbackAsync(request, ct).ConfigureAwait(false);
            if (local is not null)
            {
                request = request with
                {
                    AllowHandOff = local.AllowHandOff,
                    PreferLocalFallbacks = local.PreferLocalFallbacks
                };
            }
        }
        foreach (var restriction in services.GetServices<ICodingGoalRouteRestriction>())
        {
            var resolved = await restriction.ResolveAsync(request, ct).ConfigureAwait(false);
            if (resolved is null) continue;
            // Identical answers from several restrictions are accepted. Differing answers throw
            // before any model call.
            if (requiredRoute is not null && requiredRoute != resolved)
            {
                throw new InvalidOperationException(
                    "The goal has conflicting AI route restrictions. No model was called.");
            }
            requiredRoute = resolved;
        }
        if (requiredRoute is not null)
            request = CodingGoalRouteRestrictionPolicy.Apply(request, requiredRoute);
        return request;
    }
}
