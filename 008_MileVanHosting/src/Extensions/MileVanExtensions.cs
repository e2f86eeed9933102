using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Permissions;
using SydeTor.Missions;

namespace MileVan.Hosting.Extensions;

/// <summary>MileVan-side DI for the custom-commands/skills/hooks milestone. `AddCodingHooks` and the command/skill catalogs come from SydeTor; this adds the host half: the approval stores (hooks' and per-repository settings'), user extension roots in the MileVan data folder, registering the read-only skills tools, and the inventory the `/approvals` card displays.</summary>
public static class MileVanExtensions
{
    /// <summary>Add only the two host-owned approval stores, NOT <c>AddCodingHooks</c> and never the skills tool registration. Registered with <c>TryAdd</c>, so an earlier registration wins.</summary>
    public static IServiceCollection AddMileVanExtensionStores(this IServiceCollection services, MileVanDataPaths paths)
    {
        // The concrete type and the interface resolve to one singleton, so callers of either see
        // the same instance and path.
        services.TryAddSingleton(_ => new FileCodingHookApprovalStore(paths));
        services.TryAddSingleton<ICodingHookApprovalStore>(sp => sp.GetRequiredService<FileCodingHookApprovalStore>());
        services.TryAddSingleton(_ => new FileCodingRepositorySettingsApprovalStore(paths));
        services.TryAddSingleton<ICodingRepositorySettingsApprovalStore>(sp => sp.GetRequiredService<FileCodingRepositorySettingsApprovalStore>());
        return services;
    }

    /// <summary>Register user extension roots, the coding-skills injector, the read-only skills tools and coding hooks. Safe to call for every host; nothing is discovered or run until a catalog/hook source is constructed.</summary>
    public static IServiceCollection AddMileVanExtensions(this IServiceCollection services, MileVanDataPaths paths)
    {
        // Coding's user roots: custom commands/skills at the MileVan data directory.
        services.PostConfigure<CodingOptions>(coding =>
        {
            // A directory set by configuration is kept; only an unset (empty) value falls back to
            // the data folder.
            if (string.IsNullOrEmpty(coding.UserExtensionsDirectory))
                coding.UserExtensionsDirectory = paths.RootDirectory;
            // The check keeps repeated calls from adding the injector name twice.
            if (!coding.AdditionalInjectorNames.Contains("codingSkills", StringComparer.OrdinalIgnoreCase))
                coding.AdditionalInjectorNames.Add("codingSkills");
        });
        // The "codingSkills" injector: the skills of the turn's checkout and the data folder, by name and description.
        services.AddKeyedSingleton<IContextInjector>("codingSkills", (sp, _) => new ContextInjector((request, _) =>
        {
            var coding = sp.GetRequiredService<IOptions<CodingOptions>>().Value;
            var skills = CodingSkillCatalog.Discover(sp.GetRequiredService<ActiveCodingWorkspaces>().Get(request.ConversationId)?.FullRoot ?? coding.RepositoryRoot,
                coding.UserExtensionsDirectory);
            return Task.FromResult(skills.Count == 0 ? null
                : "Skills (read one with skills.read before doing the task it covers):\n" + string.Join("\n", skills.Select(s => $"- {s.Name}: {s.Description}")));
        }));
        services.AddHostedService<SkillsToolRegistration>();
        services.AddCodingHooks();
        return services;
    }

    /// <summary>The `/approvals` card and the pilot both show exactly what would become active and require explicit approval — never silently activated (Gate 0/6). Computed on demand.</summary>
    public static async Task<MileVanExtensionInventory> InventoryAsync(string repositoryRoot, MileVanDataPaths paths, CodingHooksOptions? userHooks, ICodingHookApprovalStore approvals, IEnumerable<string>? builtInCommands = null, CancellationToken ct = default)
    {
        // A fresh options instance built from userHooks isolates the inventory from the host's
        // live configuration; null becomes an empty hook set.
        IOptions<CodingOptions> options = Options.Create(new CodingOptions { Hooks = userHooks ?? new CodingHooksOptions() });
        var source = new CodingHookSource(options, approvals);
        // Catalog discovery is synchronous file scanning, so it runs on the thread pool; the token
        // only stops it before it starts.
        var commands = await Task.Run(() => CustomCommandCatalog.Discover(repositoryRoot, paths.RootDirectory, builtInCommands), ct).ConfigureAwait(false);
        var skills = await Task.Run(() => CodingSkillCatalog.Discover(repositoryRoot, paths.RootDirectory), ct).ConfigureAwait(false);
        // User hooks are tagged Builtin with a settings label so the card keeps them apart from
        // repository hooks.
        var user = CodingHook.From((userHooks ?? new CodingHooksOptions()).All(), ExtensionSource.Builtin, "settings.json Coding:Hooks");
        var repo = await source.InspectRepositoryAsync(repositoryRoot, ct).ConfigureAwait(false);
        return new MileVanExtensionInventory(commands, skills, user, repo);
    }

    /// <summary>Exact human-readable approval request for a repository's hook inventory. Shows event, matcher and exact command per hook so the human approves precisely what would run. MileVan-owned copy (no backend vocabulary).</summary>
    public static string DescribeApprovalRequest(RepoHookInspection inspection)
        => "This repository wants to run hooks:\n" + string.Join("\n", inspection.Hooks.Select(h => $"  {h.Event}{(h.Matcher is null ? "" : " [" + h.Matcher + "]")}: {h.Command}")) + "\nThey run on this computer with your permissions whenever their event fires. Allow?";

    /// <summary>Explicit composition-root registration of SydeTor's read-only skills tools — the host owns list-roots (it holds the app folders).</summary>
    private sealed class SkillsToolRegistration : IHostedService
    {
        private readonly IServiceProvider _services;
        public SkillsToolRegistration(IServiceProvider services) => _services = services;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var coding = _services.GetRequiredService<IOptions<CodingOptions>>();
            // GetService, not GetRequiredService: a host with no resolver falls back to the
            // configured repository root.
            var sandbox = _services.GetService<ISandboxPathResolver>();   // the running worker's isolated checkout, once a session exists
            // The repository roots are resolved when a skill tool actually runs, not once at composition time: a Coding session
            // creates its own checkout root after this registration, and the tools must follow that root rather than the ambient repository.
            _services.GetRequiredService<ICapabilityCatalog>().Register(CodingSkillTools.CreateRead(() => sandbox?.Root ?? coding.Value.RepositoryRoot, () => coding.Value.UserExtensionsDirectory, "coding"));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
