/*
 * Turns saved-service catalog operations into tool descriptors. Build returns search, add, test
 * and call tools under a configurable name prefix and boundary. ServiceRevisionTools returns list,
 * activate and rollback tools under fixed catalog names. Every handler delegates to
 * IServiceCatalog. The add and call handlers first ask the optional host callbacks in
 * ServiceCatalogToolOptions, and any non-null answer becomes an InvalidOperationException.
 * Failures surface as exceptions, not as result objects. Summary turns a SavedService into the
 * view that search returns.
 */
using System.Text.Json;
using SydeTor.Agent.Catalog;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.AgentTools;

/// <summary>The host's say over calls and new services; a non-null answer refuses with that text.</summary>
public sealed class ServiceCatalogToolOptions
{
    /// <summary>Asked before a saved service is called.</summary>
    public Func<SavedService, CancellationToken, ValueTask<string?>>? AuthorizeCallAsync { get; init; }

    /// <summary>Asked before a revision is saved: its kind, name, description and configuration.</summary>
    public Func<ServiceKind, string, string, JsonElement, CancellationToken, ValueTask<string?>>? AuthorizeAddAsync { get; init; }
}

/// <summary>The catalog tools: search, add, test and call saved services.</summary>
public static class ServiceCatalogTools
{
    /// <summary>catalog.search_services: words to look for.</summary>
    public sealed record SearchInput(string? Query = null);

    /// <summary>catalog.add_service: a new service or revision; <c>BaseRevision</c> is the latest revision read (0 for new).</summary>
    public sealed record AddInput(string Name, string Kind, string Description, JsonElement Config, int BaseRevision = 0);

    /// <summary>catalog.test_service: synthetic arguments and the result they must give.</summary>
    public sealed record TestInput(string Name, int Revision, JsonElement Arguments, JsonElement Expected);

    /// <summary>catalog.call_service: arguments for the active revision.</summary>
    public sealed record CallInput(string Name, JsonElement Arguments);

    /// <summary>A service as the tools show it.</summary>
    public sealed record ServiceSummary(string Name, string Kind, string Description, int ActiveRevision, int LatestRevision, bool ActiveTested);

    /// <summary>A test's outcome.</summary>
    public sealed record TestOutput(bool Passed, string Result);

    /// <summary>
    /// The tools, named <c>&lt;prefix&gt;.*</c> (<c>catalog</c> by default) in the
    /// <paramref name="protocolBoundary"/> family (<c>services</c> by default).
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> Build(IServiceCatalog catalog, string? prefix, string? protocolBoundary, ServiceCatalogToolOptions options)
    {
        // With a prefix of "ops" the tools are named ops.search_services, ops.add_service and so
        // on. The revision tools keep their catalog names whatever this prefix is.
        var p = prefix ?? "catalog";
        var boundary = protocolBoundary ?? "services";
        // Returns the four descriptors in a fixed order: search, add, test, call.
        return
        [
            ToolDescriptor.Create<SearchInput, IReadOnlyList<ServiceSummary>>(p + ".search_services", boundary,
                "Find saved services by words in their name or description.", ToolCostClass.CheapRead, ToolSideEffect.ReadOnly,
                async (input, ct) => [.. (await catalog.SearchAsync(input.Query, ct).ConfigureAwait(false)).Select(Summary)],
                ["services", "search", "reuse"], idempotent: true),
            ToolDescriptor.Create<AddInput, ServiceRevision>(p + ".add_service", boundary,
                "Save a parameterized service (kind csharp with config.source, or http with config.url/method/headers/body) as a new revision.",
                ToolCostClass.Cheap, ToolSideEffect.AgentStateChange, async (input, ct) =>
                {
                    // Parsing ignores case, so "csharp", "CSharp" and "HTTP" all parse. Text that
                    // does not parse throws before the host or the catalog is asked.
                    var kind = Enum.TryParse<ServiceKind>(input.Kind, ignoreCase: true, out var parsed)
                        ? parsed : throw new ArgumentException("Kind is csharp or http.");
                    // A null callback means no check. The callback sees the parsed kind and the
                    // raw configuration before anything is stored.
                    if (options.AuthorizeAddAsync is not null
                        && await options.AuthorizeAddAsync(kind, input.Name, input.Description, input.Config, ct).ConfigureAwait(false) is { } refusal)
                        throw new InvalidOperationException(refusal);
                    // BaseRevision goes through as the baseline version the writer last read,
                    // which is 0 when creating a new service.
                    return await catalog.AddAsync(input.Name, kind, input.Description, input.Config, input.BaseRevision, ct).ConfigureAwait(false);
                }, ["services", "add", "author"]),
            ToolDescriptor.Create<TestInput, TestOutput>(p + ".test_service", boundary,
                "Run one revision with synthetic arguments and record whether it gives the expected result.",
                ToolCostClass.Variable, ToolSideEffect.External, async (input, ct) =>
                {
                    // The catalog runs the revision and decides pass or fail. The tool only
                    // repackages the tuple.
                    var (passed, result) = await catalog.TestAsync(input.Name, input.Revision, input.Arguments, input.Expected, ct).ConfigureAwait(false);
                    return new TestOutput(passed, result);
                }, ["services", "test", "verify"]),
            ToolDescriptor.Create<CallInput, string>(p + ".call_service", boundary,
                "Call a saved service's active revision with arguments.", ToolCostClass.Variable, ToolSideEffect.External,
                async (input, ct) =>
                {
                    // A missing service throws with a hint that names this prefix's search tool.
                    var service = await catalog.GetAsync(input.Name, ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException($"No service '{input.Name}'. Use {p}.search_services.");
                    // An ActiveRevision of 0 means no revision is active, so there is nothing to
                    // run.
                    if (service.ActiveRevision == 0) throw new InvalidOperationException($"'{service.Name}' has no active revision.");
                    // Authorization happens after the existence and active checks, so the callback
                    // only ever sees services that have an active revision.
                    if (options.AuthorizeCallAsync is not null
                        && await options.AuthorizeCallAsync(service, ct).ConfigureAwait(false) is { } refusal)
                        throw new InvalidOperationException(refusal);
                    // Always runs the active revision. A caller cannot choose another one here;
                    // test_service is the way to run a specific revision.
                    return await catalog.RunAsync(service, service.ActiveRevision, input.Arguments, null, ct).ConfigureAwait(false);
                }, ["services", "call", "run"]),
        ];
    }

    /// <summary>
    /// LatestRevision is the highest version, or 0 when there are no revisions. ActiveTested is
    /// true only when the revision matching ActiveRevision has TestPassed set. For example, with
    /// revisions 1 (passed), 2 and 3 and active revision 1, the summary shows latest 3 and
    /// ActiveTested true. With active revision 0 nothing matches, so ActiveTested is false.
    /// SingleOrDefault throws if two revisions share a version.
    /// </summary>
    internal static ServiceSummary Summary(SavedService s) => new(s.Name, s.Kind.ToString(), s.Description, s.ActiveRevision,
        s.Revisions.Count == 0 ? 0 : s.Revisions.Max(r => r.Version),
        s.Revisions.SingleOrDefault(r => r.Version == s.ActiveRevision)?.TestPassed == true);
}

/// <summary>The revision tools: list, activate and roll back.</summary>
public static class ServiceRevisionTools
{
    /// <summary>A service name.</summary>
    public sealed record NameInput(string Name);

    /// <summary>A revision of a service.</summary>
    public sealed record RevisionInput(string Name, int Revision);

    /// <summary>The tools.</summary>
    public static IReadOnlyList<ToolDescriptor> Build(IServiceCatalog catalog) =>
    [
        ToolDescriptor.Create<NameInput, IReadOnlyList<ServiceRevision>>("catalog.service_revisions", "services",
            "List a service's revisions with their configuration and test state.", ToolCostClass.CheapRead, ToolSideEffect.ReadOnly,
            async (input, ct) => (await catalog.GetAsync(input.Name, ct).ConfigureAwait(false))?.Revisions
                ?? throw new InvalidOperationException($"No service '{input.Name}'."), ["services", "revisions"], idempotent: true),
        ToolDescriptor.Create<RevisionInput, int>("catalog.activate_service", "services",
            "Make a tested revision the one calls run.", ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, ct) => { await catalog.ActivateAsync(input.Name, input.Revision, ct).ConfigureAwait(false); return input.Revision; },
            ["services", "activate"]),
        ToolDescriptor.Create<NameInput, int>("catalog.rollback_service", "services",
            "Activate the newest tested revision before the active one; returns its number.", ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            (input, ct) => catalog.RollbackAsync(input.Name, ct), ["services", "rollback"]),
    ];
}
