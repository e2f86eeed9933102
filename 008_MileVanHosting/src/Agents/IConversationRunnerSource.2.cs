using Microsoft.Extensions.DependencyInjection;

namespace MileVan.Hosting.Agents;

/// <summary>Gets conversation runners by id, for delivering agent results into conversations.</summary>
public interface IConversationRunnerSource
{
    /// <summary>The runner for <paramref name="conversationId"/>, or null if it doesn't exist.</summary>
    Task<ConversationRunner?> GetRunnerAsync(string conversationId, CancellationToken ct = default);

    /// <summary>The already-loaded runner for <paramref name="conversationId"/>, or null (never loads).</summary>
    ConversationRunner? TryGetRunner(string conversationId);
}

/// <summary>
/// <see cref="IConversationRunnerSource"/> over <see cref="ConversationRunnerManager"/>. The manager
/// is resolved lazily through the service provider: it is registered right after the
/// store/host/index (it needs them), so resolving it eagerly here could circularly construct it
/// while it is still being built.
/// </summary>
internal sealed class ConversationRunnerPool : IConversationRunnerSource
{
    /// <summary>
    /// The root provider is held so the manager is looked up on every call rather than at
    /// construction.
    /// </summary>
    private readonly IServiceProvider _services;

    public ConversationRunnerPool(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Throws if ConversationRunnerManager is not registered; a missing conversation returns null
    /// instead.
    /// </summary>
    public Task<ConversationRunner?> GetRunnerAsync(string conversationId, CancellationToken ct = default)
        => _services.GetRequiredService<ConversationRunnerManager>().GetOrTryLoadAsync(conversationId, ct);

    /// <summary>
    /// Goes through the same lookup as GetRunnerAsync but only checks runners already loaded.
    /// </summary>
    public ConversationRunner? TryGetRunner(string conversationId)
        => _services.GetRequiredService<ConversationRunnerManager>().TryGetRunner(conversationId);
}
