using SydeTor.LlmRouting.Services;

namespace SydeTor.Coding.Routing;

/// <summary>
/// A subscription coding CLI (Claude Code, Codex, Gemini CLI, Grok): its provider id for the
/// harness's tool loop, the provider id and lane name of its own agent loop, the command that signs
/// in and the model its lanes use; how it installs comes from <see cref="SubscriptionCliDiscovery"/>.
/// </summary>
public sealed record SubscriptionCliLaneDescriptor(
    string ProviderName,
    string NativeProvider,
    string NativeLaneName,
    string ToolLaneName,
    string DisplayName,
    string LoginCommandHint,
    string DefaultModel,
    string SelectionGroup)
{
    /// <summary>The npm package that installs the CLI.</summary>
    public string NpmPackage => SubscriptionCliDiscovery.Tool(ProviderName).NpmPackage;
}
