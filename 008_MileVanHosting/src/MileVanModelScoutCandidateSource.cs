/*
 * Builds the list of model candidates that Model Scout ranks, in three stages. First it gathers
 * provider settings rows from three places: saved settings, the configured model-sources store,
 * and zero-config rows for registered providers that meet their trust conditions (an installed
 * subscription CLI, a loopback Ollama endpoint, or a stored API key). It then narrows those rows
 * to the requested provider, keeping only rows that are registered, enabled, not disabled by a
 * health check and not overruled by a configured source. Each surviving provider is probed in
 * parallel under its own five-second budget, and a timeout or failure gives that provider no
 * candidates instead of an error. Loopback endpoint normalization is shared by the gating checks
 * and the evidence checks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Services;

namespace MileVan.Hosting;

/// <summary>
/// Assembles candidates for exactly the provider rows this host is willing to scout.
/// This host owns the installed-CLI probe and subscription model catalogue; enabled API
/// rows participate only with explicit credentials, and loopback Ollama respects the
/// strict resolved endpoint from startup configuration.
/// </summary>
public sealed class MileVanModelScoutCandidateSource : IModelScoutCandidateSource
{
    /// <summary>
    /// Each provider gets its own linked token that cancels after this span, so one slow provider
    /// loses only its own remaining candidates.
    /// </summary>
    private static readonly TimeSpan DiscoveryBudget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The key provider, logger and model-sources store may be null. With no key provider, no
    /// zero-config API rows are added, and the credential check falls back to the row's own ApiKey.
    /// </summary>
    public MileVanModelScoutCandidateSource(
        ILlmSettingsProvider settings,
        ILlmProviderRegistry registry,
        OllamaSetupClient ollama,
        IOptions<OllamaProviderOptions> ollamaOptions,
        ILlmApiKeyProvider keys = null,
        ILogger<MileVanModelScoutCandidateSource> logger = null,
        ModelSourcesStore modelSources = null,
        Func<string, bool> isCliInstalled = null)
    {
        _settings = settings;
        _registry = registry;
        _ollama = ollama;
        _ollamaOptions = ollamaOptions;
        _keys = keys;
        _logger = logger;
        _modelSources = modelSources;
        // The CLI probe can be injected; without one, the standard coding-lane probe is used.
        _isCliInstalled = isCliInstalled ?? CodingLaneDiscovery.IsCliInstalled;
    }

    /// <summary>
    /// Applied after preference ordering, so requested and default models survive the cut.
    /// </summary>
    private const int MaxModelsPerProvider = 8;
    private readonly Func<string, bool> _isCliInstalled;

    /// <summary>
    /// Runs row gathering, filtering and parallel discovery in that order. A non-blank
    /// request.Provider narrows every stage to that one provider, matched ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(
        ModelScoutRecommendationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This collection is appended to by both passes below, and later passes see earlier
        // additions.
        var rows = await _settings.GetAllProviderSettingsAsync().ConfigureAwait(false);
        // With no store, there are no configured sources and both passes rely on saved settings
        // and zero-config discovery.
        var configured = _modelSources?.Read().Sources ?? [];
        foreach (var source in configured)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each configured source is validated, with a model required, before it can add a row.
            source.Validate(requireModel: true);
            // A source adds a row only when no row for its provider exists yet, matched ignoring
            // case.
            if (!rows.Any(row => row.ProviderName.Equals(source.Provider, StringComparison.OrdinalIgnoreCase)))
            {
                // A stored row wins. Otherwise a row is built from the source only when the source
                // is enabled and the provider is registered, so a disabled source with no stored
                // row adds nothing here.
                var stored = await _settings.GetProviderSettingsAsync(source.Provider).ConfigureAwait(false);
                if (stored is not null)
                    rows.Add(stored);
                else if (source.Enabled && _registry.GetProvider(source.Provider) is not null)
                    rows.Add(new LlmProviderSettings
                    {
                        ProviderName = source.Provider,
                        Endpoint = source.Endpoint,
                        DefaultModel = source.Model,
                        IsEnabled = true,
                    });
            }
        }
        // The zero-config pass covers registered providers that still have no row after the
        // configured-source pass.
        foreach (var provider in _registry.GetAllProviders())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = provider.ProviderName;
            // Skipping early avoids probing CLIs or key stores for providers the request excludes.
            if (!string.IsNullOrWhiteSpace(request.Provider)
                && !name.Equals(request.Provider, StringComparison.OrdinalIgnoreCase))
                continue;
            // Zero-config discovery: a built-in provider with no saved row is still a real
            // candidate when its own trust contract is satisfied.
            // Subscription CLIs are additionally gated on the binary really being installed;
            // the Ollama daemon family shares one singleton Ollama endpoint.
            if (rows.Any(row => row.ProviderName.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            // A row saved under this name is used as-is, even when no configured source exists.
            var stored = await _settings.GetProviderSettingsAsync(name).ConfigureAwait(false);
            if (stored is not null)
            {
                rows.Add(stored);
                continue;
            }
            // Looked up again so that a disabled source can block every rediscovery path below.
            var configuredSource = configured.FirstOrDefault(item =>
                item.Provider.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A disabled configured SOURCE is an authority decision, not permission to
            // rediscover the same provider through a different path. A disabled compatible
            // server must not resurface as the singleton daemon candidate.
            if (configuredSource is not null && !configuredSource.Enabled)
                continue;
            // The branch always ends with continue, so subscription CLIs never fall through to the
            // API-key path, whether installed or not.
            if (SubscriptionCliProviders.IsSubscriptionCliProvider(name))
            {
                if (IsInstalled(name))
                    rows.Add(new LlmProviderSettings
                    {
                        ProviderName = name,
                        DefaultModel = CodingLaneDiscovery.SubscriptionModel(name),
                        IsEnabled = true,
                    });
                continue;
            }
            // The daemon row uses the startup endpoint and is added only when that endpoint
            // normalizes as loopback and no configured source claims this provider.
            if (OllamaProviderFamily.IsLocalDaemon(name))
            {
                if (configuredSource is null
                    && TryNormalizeLoopbackEndpoint(_ollamaOptions.Value.Endpoint, out _))
                    rows.Add(new LlmProviderSettings
                    {
                        ProviderName = name,
                        Endpoint = _ollamaOptions.Value.Endpoint,
                        IsEnabled = true,
                    });
                continue;
            }
            // Any other provider needs both a key provider and a stored key. Its model comes from
            // the provider defaults.
            var hasApiKey = _keys is not null
                            && await _keys.HasApiKeyAsync(name).ConfigureAwait(false);
            if (hasApiKey)
                rows.Add(new LlmProviderSettings
                {
                    ProviderName = name,
                    DefaultModel = ModelDefaults.ForProvider(name),
                    IsEnabled = true,
                });
        }
        // The cancellation check inside the predicate runs while ToArray enumerates, so
        // cancellation stops filtering part-way.
        var pairs = rows
            .Where(row =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return string.IsNullOrWhiteSpace(request.Provider)
                       || row.ProviderName.Equals(request.Provider, StringComparison.OrdinalIgnoreCase);
            })
            .Select(row => new
            {
                Settings = row,
                Provider = _registry.GetProvider(row.ProviderName),
            })
            .Where(item =>
                item.Provider is not null
                && item.Settings.IsEnabled
                && !item.Settings.DisabledByHealthCheck)
            .Select(item =>
            {
                // A local daemon row with a configured source is kept only when that source's
                // endpoint and the startup Ollama endpoint normalize to the same loopback address.
                // For example, sources on ports 8080 and 9090 of localhost differ, so the row is
                // dropped.
                var configuredSource = configured.FirstOrDefault(source =>
                    source.Provider.Equals(item.Settings.ProviderName, StringComparison.OrdinalIgnoreCase));
                // A configured compatible server is distinct from the one singleton Ollama
                // daemon. The configured source model is authority for that row; the global
                // Ollama endpoint must never satisfy it.
                if (configuredSource is not null
                    && OllamaProviderFamily.IsLocalDaemon(item.Settings.ProviderName)
                    && !SameLoopbackEndpoint(configuredSource.Endpoint, _ollamaOptions.Value.Endpoint))
                    return null;
                // A disabled configured source removes its provider even when a saved row exists.
                return configuredSource is null || configuredSource.Enabled ? item : null;
            })
            .Where(item => item is not null)
            .Select(item => item!)
            .ToArray();
        // Task.WhenAll returns results in the same order as pairs, so the flattened output is
        // grouped by provider in that order.
        var discovered = await Task.WhenAll(pairs.Select(async item =>
        {
            var perProvider = new List<ModelScoutCandidate>();
            try
            {
                // Linking keeps caller cancellation in effect while adding the per-provider
                // deadline.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(DiscoveryBudget);
                await AddProviderAsync(
                        perProvider, item.Settings, item.Provider!,
                        request, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the provider's own deadline lands here. Candidates added before the timeout
                // are still returned, because perProvider is filled as discovery goes.
                _logger?.LogDebug(
                    "Model Scout discovery timed out for {Provider}",
                    item.Settings.ProviderName);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any other failure is logged and dropped. A cancellation from the caller matches
                // neither filter, so it propagates and makes WhenAll throw.
                _logger?.LogDebug(
                    exception,
                    "Model Scout discovery unavailable for {Provider}",
                    item.Settings.ProviderName);
            }
            return perProvider;
        })).ConfigureAwait(false);
        // Catches caller cancellation that arrived after every provider had already finished.
        cancellationToken.ThrowIfCancellationRequested();
        var result = new List<ModelScoutCandidate>();
        foreach (var provider in discovered)
            result.AddRange(provider);
        return result;
    }

    /// <summary>
    /// A probe that throws counts as not installed, so a failing probe cannot abort candidate
    /// loading.
    /// </summary>
    private bool IsInstalled(string providerName)
    {
        try { return _isCliInstalled(providerName); } catch { return false; }
    }

    /// <summary>
    /// Appends up to MaxModelsPerProvider candidates for one row. It returns without adding any
    /// when the locality or credential gates fail, and it throws when catalogue discovery fails.
    /// </summary>
    private async Task AddProviderAsync(
        List<ModelScoutCandidate> result,
        LlmProviderSettings row,
        ILlmProvider provider,
        ModelScoutRecommendationRequest request,
        CancellationToken ct)
    {
        // For the Ollama daemon, the inventory always comes from the startup endpoint, never from
        // the row's endpoint.
        var exactLocal = OllamaProviderFamily.IsLocalDaemon(row.ProviderName);
        var localEndpoint = exactLocal ? _ollamaOptions.Value.Endpoint : row.Endpoint;
        if (exactLocal
            && (!TryNormalizeLoopbackEndpoint(localEndpoint, out _)
                || !string.IsNullOrWhiteSpace(row.Endpoint)
                   && !TryNormalizeLoopbackEndpoint(row.Endpoint, out _)))
            return;
        var locallyExecuted = exactLocal || LlmProviderLocalityPolicy.IsTrustedLocalProvider(row);
        var subscription = SubscriptionCliProviders.IsSubscriptionCliProvider(row.ProviderName);
        // A credential is needed only for providers that are neither local nor subscription CLIs
        // and do not declare themselves credential-free.
        var externalNeedsCredential = !locallyExecuted
                                      && !subscription
                                      && provider is not ICredentialFreeLlmProvider;
        if (externalNeedsCredential)
        {
            // With a key provider, only the key store counts. Without one, a non-blank ApiKey on
            // the row is enough.
            bool hasCredential = _keys is not null
                ? await _keys.HasApiKeyAsync(row.ProviderName).ConfigureAwait(false)
                : !string.IsNullOrWhiteSpace(row.ApiKey);
            if (!hasCredential)
                return;
        }
        IReadOnlyList<SydeTor.LlmRouting.LocalRuntime.OllamaInstalledModel> ollamaModels = null;
        LlmModelCatalog catalog;
        if (exactLocal)
        {
            // Only models present on the device become catalogue entries. The catalogue carries
            // names and a source label.
            var inventory = await _ollama.InventoryAsync(localEndpoint, ct).ConfigureAwait(false);
            ollamaModels = inventory.Models.Where(model => model.IsOnDevice).ToArray();
            catalog = new(ollamaModels.Select(model => model.Name).ToArray(), "ollama-installed-artifacts");
        }
        else if (provider is ILlmModelCatalogProvider cataloguedProvider)
        {
            // Dedicated catalogue providers get the token directly.
            catalog = await cataloguedProvider.GetModelCatalogAsync(ct).ConfigureAwait(false);
        }
        else
        {
            // GetAvailableModelsAsync takes no token, so WaitAsync bounds only the wait. On
            // cancellation the underlying call keeps running.
            var modelsTask = provider.GetAvailableModelsAsync();
            try
            {
                var advertised = await modelsTask.WaitAsync(ct).ConfigureAwait(false);
                catalog = new(advertised, "provider-advertised-models");
            }
            catch
            {
                // A dedicated catalogue provider has already completed above. This path
                // exists only for generic providers; its continuation remains observed if
                // the bounded wait is cancelled.
                _ = modelsTask.ContinueWith(
                        task => task.Exception,
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);
                // Rethrown so the caller's handlers decide between logging a timeout, logging a
                // failure and propagating cancellation.
                throw;
            }
        }
        // Blank names are dropped, and duplicates differing only in case keep their first
        // spelling.
        var models = catalog.Models
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A subscription plan's catalogue is relative to the currently installed CLI and
        // is not a stable contract the way API /models listings are: a model the operator
        // explicitly configured (CLI pin, or a newer CLI's default) is
        // authoritative for that operator's own account even when the
        // currently-installed CLI's listing doesn't enumerate it yet — otherwise this source
        // hides the operator's own chosen model from Model Scout.
        if (subscription && models.Count > 0
            && !string.IsNullOrWhiteSpace(row.DefaultModel)
            && !models.Contains(row.DefaultModel, StringComparer.OrdinalIgnoreCase))
            models.Add(row.DefaultModel);

        // Bounded by design. Models matching the requested preference and the row's
        // configured default sort first, so the breadth cap never cuts them.
        var preferred = models
            .Where(model =>
                string.IsNullOrWhiteSpace(request.ExactModel)
                || model.Equals(request.ExactModel, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(model =>
                request.ModelRequest is not null
                && ModelScoutModelRequests.PreferenceIndex(
                    request.ModelRequest, row.ProviderName, model) != int.MaxValue)
            .ThenByDescending(model =>
                model.Equals(row.DefaultModel, StringComparison.OrdinalIgnoreCase))
            .ThenBy(model => model, StringComparer.OrdinalIgnoreCase)
            .Take(MaxModelsPerProvider)
            .ToList();

        // Each chosen model becomes at most one candidate.
        foreach (var model in preferred)
        {
            ct.ThrowIfCancellationRequested();
            // Details may be absent, which leaves prices and context size null unless evidence
            // supplies them.
            var details = catalog.Details.FirstOrDefault(item =>
                item.Id.Equals(model, StringComparison.OrdinalIgnoreCase));
            // SingleOrDefault throws if two inventory entries share a name ignoring case. The
            // caller then logs the provider as unavailable.
            var installed = ollamaModels?.SingleOrDefault(item =>
                item.Name.Equals(model, StringComparison.OrdinalIgnoreCase));
            var evidence = provider is ILlmModelCapabilityEvidenceProvider evidenceProvider
                ? await evidenceProvider.GetModelCapabilityEvidenceAsync(model, ct).ConfigureAwait(false)
                : null;
            // Evidence for another provider or model, or, for an installed model, with a different
            // digest or endpoint, skips the model entirely rather than just ignoring the evidence.
            if (evidence is not null
                && (!evidence.Provider.Equals(row.ProviderName, StringComparison.OrdinalIgnoreCase)
                    || !evidence.Model.Equals(model, StringComparison.OrdinalIgnoreCase)
                    || installed is not null
                       && (!evidence.ArtifactDigest.Equals(installed.Digest, StringComparison.Ordinal)
                           || !SameLoopbackEndpoint(localEndpoint, evidence.Endpoint))))
                continue;
            // Ollama-family models count as locally served only when found in the inventory. Other
            // trusted local providers are always local.
            var locallyServed = locallyExecuted
                                && (!OllamaProviderFamily.IsOllamaFamily(row.ProviderName) || installed is not null);
            var executionFree = locallyServed || subscription;
            // Prices per million are divided by 1,000 to give prices per 1K, so $3 per million
            // becomes 0.003. Free execution forces 0, and missing details give null.
            var inputPrice = executionFree ? 0m : details?.InputPricePerMillionUsd / 1_000m;
            var outputPrice = executionFree ? 0m : details?.OutputPricePerMillionUsd / 1_000m;
            // Precedence runs evidence, then inventory, then catalogue details. A subscription
            // falls back to true when any catalogue entry supports tools; otherwise the result
            // stays null, meaning unknown.
            var supportsToolUse = evidence?.SupportsToolUse
                                  ?? installed?.SupportsTools
                                  ?? details?.SupportsTools
                                  ?? (subscription
                                      && catalog.Details.Any(d => d.SupportsTools)
                                      ? true : null);
            var provisionalSource =
                "milevan-provider-catalog:provisional; " + catalog.Source;
            // The score is fixed at 75. The cost is null if either price is null. For example,
            // 2,000 input tokens at 0.003 plus 500 output tokens at 0.015 gives 0.006 + 0.0075 =
            // 0.0135.
            result.Add(new ModelScoutCandidate
            {
                Provider = row.ProviderName,
                Model = model,
                CapabilityScore = 75m,
                CapabilityEvidenceKind = ModelScoutCapabilityEvidenceKind.Advertised,
                IsAvailable = true,
                IsLocal = locallyServed,
                IsSubscription = subscription,
                SupportsToolUse = supportsToolUse,
                SupportsVision = evidence?.SupportsVision,
                SupportsStructuredOutput = evidence?.SupportsStructuredOutput,
                MaxContextTokens = evidence?.MaxContextTokens ?? details?.ContextTokens,
                InputCostPer1K = inputPrice,
                OutputCostPer1K = outputPrice,
                EstimatedCostUsd = inputPrice is null || outputPrice is null
                    ? null
                    : (request.EstimatedInputTokens / 1_000m) * inputPrice.Value
                      + (request.EstimatedOutputTokens / 1_000m) * outputPrice.Value,
                CapabilityEvidenceSource = provisionalSource,
                EvidenceSource = evidence?.Source ?? catalog.Source,
                EvidenceVersion = installed?.Digest,
                EvidenceTimestampUtc = evidence?.ObservedAtUtc.UtcDateTime ?? DateTime.UtcNow,
                IsEvidenceCurrent = true,
            });
        }
    }

    /// <summary>
    /// Both sides must normalize, so any non-loopback or malformed endpoint makes this false.
    /// </summary>
    private static bool SameLoopbackEndpoint(string expected, string observed)
        => TryNormalizeLoopbackEndpoint(expected, out var left)
           && TryNormalizeLoopbackEndpoint(observed, out var right)
           && left == right;

    private static bool TryNormalizeLoopbackEndpoint(string endpoint, out string normalized)
    {
        // Callers use only the boolean; the empty value is never compared.
        normalized = "";
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || !uri.IsLoopback
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        // The scheme and server part comes from Uri normalization, while path case is kept and
        // trailing slashes are trimmed.
        normalized = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
                     + uri.AbsolutePath.TrimEnd('/');
        return true;
    }
    private readonly ILlmSettingsProvider _settings;
    private readonly ILlmProviderRegistry _registry;
    private readonly OllamaSetupClient _ollama;
    private readonly IOptions<OllamaProviderOptions> _ollamaOptions;
    /// <summary>
    /// When this is null, zero-config API discovery is off and credentials come only from rows.
    /// </summary>
    private readonly ILlmApiKeyProvider _keys;
    private readonly ILogger<MileVanModelScoutCandidateSource> _logger;
    /// <summary>
    /// When this is null, there are no configured sources, so nothing blocks or redirects
    /// discovery.
    /// </summary>
    private readonly ModelSourcesStore _modelSources;
}
