using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Permissions;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

/// <summary>The permission half of the policy, for callers mounting the coding tools.</summary>
public static class MileVanPermissions
{
    /// <summary>The policy for a mode under the user's configured rules.</summary>
    public static CodingPermissionPolicy Policy(CodingPermissionMode mode, IServiceProvider services)
        => CodingPermissionPolicy.From(mode, services.GetService<IOptions<CodingOptions>>()?.Value.Permissions);

    /// <summary>
    /// The turn's policy with the repository's own rules merged in. Missing
    /// user rules and repository root fall back to the configured options.
    /// </summary>
    public static async Task<CodingPermissionPolicy> PolicyAsync(CodingPermissionMode mode,
        IServiceProvider services, CodingPermissionRules? userRules = null,
        string? repositoryRoot = null, CancellationToken ct = default)
    {
        // DI may hold no CodingOptions. Then both fallbacks stay null and the merge gets only what
        // the caller passed in.
        var options = services.GetService<IOptions<CodingOptions>>()?.Value;
        userRules ??= options?.Permissions;
        repositoryRoot ??= options?.RepositoryRoot;
        var rules = await MergedRulesAsync(services, userRules, repositoryRoot, ct).ConfigureAwait(false);
        return CodingPermissionPolicy.From(mode, rules);
    }

    /// <summary>The user's rules merged with the repository's. An unreadable
    /// repository config is never fatal: the user's rules are merged alone.</summary>
    public static async Task<CodingPermissionRules> MergedRulesAsync(IServiceProvider services,
        CodingPermissionRules? userRules, string? repositoryRoot, CancellationToken ct = default)
    {
        RepositoryPermissionInspection? repository = null;
        try
        {
            repository = await InspectRepositoryAsync(services, repositoryRoot, ct).ConfigureAwait(false);
        }
        // Cancellation is the caller's answer, not a repository verdict.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // An unreadable repository contributes no rules.
        }

        // A null inspection stands for a repository that contributes no rules. Merge receives it
        // either way.
        return RepositoryPermissionRules.Merge(userRules, repository);
    }

    /// <summary>Inspects the repository's permission rules against the approval store.</summary>
    public static Task<RepositoryPermissionInspection> InspectRepositoryAsync(IServiceProvider services,
        string? repositoryRoot, CancellationToken ct = default)
        => RepositoryPermissionRules.InspectAsync(repositoryRoot,
            services.GetService<ICodingRepositorySettingsApprovalStore>(), ct);

    /// <summary>
    /// Binds a task turn to its permissions: the request's workspace (else the one the resolver gives the
    /// conversation) and the policy of <paramref name="mode"/>, made no looser than the task's own mode
    /// (<paramref name="binding"/>), under <paramref name="rules"/> (else the configured ones) merged with that
    /// workspace's repository rules.
    /// </summary>
    public static async Task<SydeTor.Coding.Routing.CodingTurnRequest> BindTaskTurnAsync(
        SydeTor.Coding.Routing.CodingTurnRequest request, CodingPermissionMode mode, IServiceProvider services,
        ICodingWorkspaceResolver? workspaces, CodingPermissionRules? rules = null,
        WorkspaceSessionInfo? binding = null, CancellationToken cancellationToken = default)
    {
        var workspace = request.Workspace ?? (workspaces is null
            ? null
            : await workspaces.ResolveAsync(request.ConversationId, cancellationToken).ConfigureAwait(false));
        var policy = await PolicyAsync(ForSession(mode, binding), services, rules, workspace?.FullRoot,
            cancellationToken).ConfigureAwait(false);
        return request with { Workspace = workspace, Permissions = policy };
    }

    /// <summary>The one text every door shows for repository rules asking.</summary>
    public static string DescribeApprovalRequest(RepositoryPermissionInspection inspection)
    {
        // Allow rules come one per line and deny rules are joined on one line, because only the
        // allows are the grant being asked for.
        var text = "This repository asks to let these tools run without a prompt (allow rules):\n"
                   + string.Join("\n", inspection.Allow.Select(rule => "  " + rule));
        if (inspection.Deny.Count > 0)
            text += "\nIts deny rules always apply: " + string.Join(", ", inspection.Deny);
        return text + "\nAllow rules widen what runs unasked in this repository. Apply them?";
    }

    /// <summary>The policy one session's turn runs under: the active mode, made no more
    /// permissive by the mode this session's settings store (never a wider grant than the
    /// restart's --- <see cref="CodingPermissionPolicy.Stricter"/>).</summary>
    public static CodingPermissionMode ForSession(CodingPermissionMode mode, WorkspaceSessionInfo? session)
        => CodingPermissionPolicy.TryParse(session?.PermissionMode, out var stored)
            ? CodingPermissionPolicy.Stricter(mode, stored)
            : mode;
}
