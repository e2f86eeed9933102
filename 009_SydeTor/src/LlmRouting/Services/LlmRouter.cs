/*
 * Routes one tool-using chat call. ChooseAsync picks the provider and model from the request
 * overrides or the settings rows, and the request is rebuilt to pin that choice.
 * TaskModelBudgetScope then admits the call against a quote from QuoteAsync before the provider
 * runs. After a successful call the charge is recorded at the real token cost, and the optional
 * audit store and usage tracker each get an entry. A failed call releases the charge and writes
 * neither.
 */
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Sends each call to the provider and model the request overrides name or, failing those, to the
/// first enabled provider row that has a default model; charges each call to the flow's task budget
/// (<see cref="TaskModelBudgetScope"/>); records each call in the usage ledger and the routing audit.</summary>
public sealed class LlmRouter(
    ILlmProviderRegistry registry,
    ILlmSettingsProvider? settings = null,
    ILlmUsageTracker? usage = null,
    ILlmCostService? costs = null,
    ILlmRoutingAuditStore? audit = null) : ILlmRouter
{
    /// <inheritdoc />
    public async Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default)
    {
        var options = request.Options ?? new LlmRouterOptions();
        var (provider, model) = await ChooseAsync(options).ConfigureAwait(false);
        // The rebuilt options carry the chosen provider and model as overrides, so the provider
        // sees a fixed choice even when the caller named none.
        var routed = new ChatToolUseRequest
        {
            Options = new LlmRouterOptions
            {
                SourceType = options.SourceType,
                OverrideProvider = provider.ProviderName,
                OverrideModel = model,
                OverrideProvenance = options.OverrideProvenance,
                MaxTokens = options.MaxTokens,
                Temperature = options.Temperature,
                RequestCancellationToken = options.RequestCancellationToken,
                Interactivity = options.Interactivity,
            },
            SystemPrompt = request.SystemPrompt,
            Messages = request.Messages,
            Tools = request.Tools,
            DisableToolCalls = request.DisableToolCalls,
        };
        // Either the caller's token or the request's own token cancels the provider call; the
        // quote and the audit write only watch ct.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, options.RequestCancellationToken);
        (decimal Input, decimal Output) price = default;
        // price is set only inside the quote callback, so if the callback never runs it stays zero
        // and any recorded cost is zero.
        var charge = await TaskModelBudgetScope.AdmitAsync(async quoteCt =>
        {
            (var quote, price) = await QuoteAsync(provider, model ?? "", quoteCt).ConfigureAwait(false);
            return quote;
        }, ct).ConfigureAwait(false);
        ChatToolUseResponse response;
        try
        {
            response = await provider.ChatWithToolsAsync(routed, linked.Token).ConfigureAwait(false);
        }
        catch when (charge is not null)
        {
            // The when filter lets an uncharged call's exception pass untouched; a charged call
            // releases its reservation and rethrows the original exception.
            await TaskModelBudgetScope.ReleaseAsync(charge).ConfigureAwait(false);
            throw;
        }
        // The recorded cost uses the tokens actually spent, not the context-window quote: 2,000
        // input tokens at 3 USD and 500 output tokens at 15 USD per million give (6,000 + 7,500) /
        // 1,000,000 = 0.0135 USD.
        if (charge is not null)
            await TaskModelBudgetScope.RecordAsync(charge, new TaskModelUsage(
                (response.InputTokens * price.Input + response.OutputTokens * price.Output) / 1_000_000m)).ConfigureAwait(false);

        if (audit is not null)
        {
            await audit.AppendAsync(new LlmRoutingAuditEntry
            {
                EventKind = "route-selected",
                FunctionType = functionType,
                Actor = options.OverrideProvenance.ToString(),
                Trigger = options.SourceType,
                Provider = provider.ProviderName,
                Model = response.Model,
                Reason = options.OverrideProvider is null ? "provider settings" : "request override",
            }, ct).ConfigureAwait(false);
        }
        if (usage is not null)
        {
            // A provider may report an empty model (a subscription CLI given no model does), so
            // the ledger falls back to the model chosen here, then to an empty string.
            var modelKey = response.Model.Length > 0 ? response.Model : model ?? "";
            await usage.TrackUsageAsync(new LlmUsageRecord
            {
                FunctionType = functionType,
                Provider = provider.ProviderName,
                Model = modelKey,
                InputTokens = response.InputTokens,
                OutputTokens = response.OutputTokens,
                TotalTokens = response.InputTokens + response.OutputTokens,
                EstimatedCost = costs?.CalculateCost(modelKey, response.InputTokens, response.OutputTokens) ?? 0m,
            }).ConfigureAwait(false);
        }

        return response;
    }

    /// <summary>
    /// The most a request to <paramref name="model"/> may cost, with its prices per million tokens: nothing on a
    /// credential-free provider (a server on this computer or a subscription CLI); on a provider whose catalog prices
    /// the model, its whole context window at the dearer of its two prices. A model with no known price cannot be
    /// bounded, so a capped task's request to it is held.
    /// </summary>
    private static async Task<(TaskModelQuote Quote, (decimal Input, decimal Output) Price)> QuoteAsync(ILlmProvider provider, string model, CancellationToken ct)
    {
        // Subscription CLIs are credential-free, so their calls are quoted at zero, and with a
        // zero price their recorded cost is zero.
        if (provider is ICredentialFreeLlmProvider)
            return (new(provider.ProviderName, model, 0m, "No provider charge: a server on this computer or a subscription."), default);
        // Catalog ids are matched without regard to case and the first match wins; a provider with
        // no catalog yields no details.
        var details = provider is ILlmModelCatalogProvider catalog
            ? (await catalog.GetModelCatalogAsync(ct).ConfigureAwait(false)).Details.FirstOrDefault(d => d.Id.Equals(model, StringComparison.OrdinalIgnoreCase))
            : null;
        // The input price, output price and context size must all be known, or the call is refused
        // from inside the admission callback.
        if (details is not { InputPricePerMillionUsd: { } input, OutputPricePerMillionUsd: { } output, ContextTokens: { } context })
            throw new MissionBudgetExceededException($"Held: {provider.ProviderName}/{model} has no known price, so its requests cannot be kept within this task's cap.");
        // Worked quote: a 200,000-token context at prices 3 and 15 gives 200,000 × 15 / 1,000,000
        // = 3 USD.
        return (new(provider.ProviderName, model, context * Math.Max(input, output) / 1_000_000m,
            $"At most {context} tokens (the model's context) at up to {Math.Max(input, output)} USD per million."), (input, output));
    }

    private async Task<(ILlmProvider Provider, string? Model)> ChooseAsync(LlmRouterOptions options)
    {
        // Without a settings provider there are no rows: a named provider still routes but has no
        // default model, and an unnamed one reaches the final throw.
        var rows = settings is null ? [] : await settings.GetAllProviderSettingsAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(options.OverrideProvider))
        {
            var named = registry.GetProvider(options.OverrideProvider)
                ?? throw new InvalidOperationException($"No model provider named '{options.OverrideProvider}' is registered.");
            var row = rows.FirstOrDefault(r => r.ProviderName.Equals(named.ProviderName, StringComparison.OrdinalIgnoreCase));
            // An explicit model wins over the row's default; if neither exists, the model is
            // passed on as null.
            return (named, options.OverrideModel ?? row?.DefaultModel);
        }

        // Rows are tried in the order the settings provider returns them, skipping any whose
        // provider isn't registered; OverrideModel still replaces the row's default even though no
        // provider was named.
        foreach (var row in rows.Where(r => r.IsEnabled && !string.IsNullOrWhiteSpace(r.DefaultModel)))
        {
            if (registry.GetProvider(row.ProviderName) is { } provider)
                return (provider, options.OverrideModel ?? row.DefaultModel);
        }

        throw new InvalidOperationException("No model provider is chosen: name one on the request, or enable a provider with a default model.");
    }
}
