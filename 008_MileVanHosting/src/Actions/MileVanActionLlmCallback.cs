using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting.Actions;

/// <summary>
/// Hosting's concrete <see cref="ICodingActionLlmCallback"/>: runs a coding
/// action's micro-LLM step through the daemon's router with the launching
/// session's lane/model as the defaults, so a step without its own
/// override answers from the chat's model.
/// </summary>
public sealed class MileVanActionLlmCallback : ICodingActionLlmCallback
{
    private readonly Func<IServiceProvider?> _resolveWorkspaceServices;

    public MileVanActionLlmCallback(Func<IServiceProvider?> resolveWorkspaceServices)
    {
        _resolveWorkspaceServices = resolveWorkspaceServices;
    }

    /// <summary>
    /// Each call opens its own scope, so scoped router services are released when the step ends.
    /// </summary>
    public async Task<string> CompleteAsync(CodingActionLlmRequest request, CancellationToken ct = default)
    {
        var services = _resolveWorkspaceServices()
            ?? throw new InvalidOperationException("No AI workspace is available to handle this action's AI step.");

        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var router = sp.GetRequiredService<ILlmRouter>();

        // Pick the lane: an explicit lane override wins; otherwise the
        // session's lane, then provider match, then any benched (delegable)
        // lane, then anything.
        var laneSet = sp.GetService<ICodingLaneSource>()?.GetLanes() ?? CodingLaneSet.Empty;
        var lanes = laneSet.Lanes;
        // Normalize the provider override: catalog providers name the native
        // lane (e.g. "ClaudeCodeNative"), the router names a benched one
        // ("ClaudeCode"); comparing them raw would miss the match.
        var wantedLane = request.ActionOverride?.Lane ?? request.SessionLane ?? laneSet.DefaultLane;
        var wantedProvider = NormalizeRouterProvider(request.ActionOverride?.Provider);
        var effectiveModel = request.ActionOverride?.Model ?? request.SessionModel;

        CodingLane? chosen = null;
        if (!string.IsNullOrWhiteSpace(wantedLane))
            chosen = lanes.FirstOrDefault(l => string.Equals(l.Name, wantedLane, StringComparison.OrdinalIgnoreCase));
        chosen ??= string.IsNullOrWhiteSpace(wantedProvider)
            ? null
            : lanes.FirstOrDefault(l => string.Equals(
                NormalizeRouterProvider(l.Provider), wantedProvider, StringComparison.OrdinalIgnoreCase));
        // Last resort prefers a non-native lane, then any lane. With no lanes, chosen stays null
        // and only the overrides apply.
        chosen ??= lanes.FirstOrDefault(l => !l.IsNative) ?? lanes.FirstOrDefault();

        // An explicit provider override wins even over a lane picked by name, so the lane's own
        // provider can be replaced.
        var provider = wantedProvider ?? NormalizeRouterProvider(chosen?.Provider);
        // A blank model counts as unset and falls back to the chosen lane's model.
        var model = string.IsNullOrWhiteSpace(effectiveModel) ? chosen?.Model : effectiveModel;

        // Example: prompt "Summarize\n" with input "abc" gives "Summarize\n\n---\nabc". A blank
        // input sends the prompt unchanged.
        var fullPrompt = string.IsNullOrWhiteSpace(request.Input)
            ? request.Prompt
            : $"{request.Prompt.TrimEnd()}\n\n---\n{request.Input}";

        var options = new LlmRouterOptions
        {
            SourceType = "coding-action-micro-llm",
            OverrideProvider = string.IsNullOrWhiteSpace(provider) ? null : provider,
            OverrideModel = string.IsNullOrWhiteSpace(model) ? null : model,
            OverrideProvenance = LlmOverrideProvenance.Chat,
            MaxTokens = Math.Clamp(request.MaxTokens, 32, 8192),
            Temperature = 0.2f,
            RequestCancellationToken = ct,
            Interactivity = LlmInteractivity.RealTimeUser,
        };

        // The filter below sees every exception, cancellation included. The retry runs with the
        // same token.
        try
        {
            var response = await router.ChatWithToolsAsync("coding-assistant", new ChatToolUseRequest
            {
                Options = options,
                Messages = [ChatMessage.Text(ChatRole.User, fullPrompt)],
                Tools = [],
                DisableToolCalls = true,
            }, ct).ConfigureAwait(false);
            return response.Text ?? "";
        }
        catch (Exception) when (request.ActionOverride is null
                                && (!string.IsNullOrWhiteSpace(options.OverrideProvider)
                                    || !string.IsNullOrWhiteSpace(options.OverrideModel)))
        {
            // Retry through the router only when the selected lane/model was
            // inherited from the chat as a best-effort fallback. If the user
            // pinned the action's provider/model, surface the failure instead
            // of silently substituting another lane.
            var fallback = new LlmRouterOptions
            {
                SourceType = "coding-action-micro-llm",
                MaxTokens = Math.Clamp(request.MaxTokens, 32, 8192),
                Temperature = 0.2f,
                RequestCancellationToken = ct,
                Interactivity = LlmInteractivity.RealTimeUser,
            };
            // The retry drops the provider/model overrides and their provenance, leaving the
            // choice to the router. A failure here propagates.
            var fallbackResponse = await router.ChatWithToolsAsync("coding-assistant", new ChatToolUseRequest
            {
                Options = fallback,
                Messages = [ChatMessage.Text(ChatRole.User, fullPrompt)],
                Tools = [],
                DisableToolCalls = true,
            }, ct).ConfigureAwait(false);
            return fallbackResponse.Text ?? "";
        }
    }

    /// <summary>
    /// Router lane keys use short native names while catalog/session provider
    /// labels use full product names. Normalize both so an action override and
    /// a previously selected chat lane resolve the same way.
    /// </summary>
    internal static string? NormalizeRouterProvider(string? provider)
    {
        // Blank input maps to null, so callers treat it as no override. Unknown names come back
        // trimmed, e.g. " Foo " gives "Foo".
        if (string.IsNullOrWhiteSpace(provider))
            return null;

        var trimmed = provider.Trim();
        return trimmed switch
        {
            var p when p.Equals("ClaudeCodeNative", StringComparison.OrdinalIgnoreCase) => "ClaudeCode",
            var p when p.Equals("CodexNative", StringComparison.OrdinalIgnoreCase) => "CodexCli",
            var p when p.Equals("GeminiCliNative", StringComparison.OrdinalIgnoreCase) => "GeminiCli",
            var p when p.Equals("GrokBuildNative", StringComparison.OrdinalIgnoreCase) => "GrokCli",
            _ => trimmed,
        };
    }
}
