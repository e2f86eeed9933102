/*
 * Finds a conversation's runner by id, awaited or immediately; both may return null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.Hosting.Agents;

public interface IConversationRunnerSource
{
    Task<ConversationRunner?> GetRunnerAsync(string conversationId, CancellationToken ct = default);

    ConversationRunner? TryGetRunner(string conversationId);
}
