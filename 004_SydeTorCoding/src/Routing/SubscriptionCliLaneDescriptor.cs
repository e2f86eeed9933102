namespace SydeTor.Coding.Routing;

/// <summary>
/// A subscription coding CLI (Claude Code, Codex, Gemini CLI, Grok): its provider id for the
/// harness's tool loop, the provider id and lane name of its own agent loop, how it installs from
/// npm, its executable and the command that signs in.
/// </summary>
public sealed record SubscriptionCliLaneDescriptor(
    string ProviderName,
    string NativeProvider,
    string NativeLaneName,
    string ToolLaneName,
    string DisplayName,
    string NpmPackage,
    string Executable,
    string LoginCommandHint,
    string DefaultModel,
    string SelectionGroup);
