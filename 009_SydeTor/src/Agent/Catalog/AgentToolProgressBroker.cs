/*
 * Passes progress reports on to Updated subscribers and maps each tool call id to its
 * CancellationTokenSource so Cancel can stop the call. Track adds an entry, and disposing the
 * handle Track returns removes it.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Catalog;

/// <summary>In-process <see cref="IAgentToolProgressBroker"/>.</summary>
public sealed class AgentToolProgressBroker : IAgentToolProgressBroker
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);

    public event Action<ToolProgressUpdate>? Updated;

    public void Report(string toolCallId, string status, double? fraction = null) =>
        Updated?.Invoke(new ToolProgressUpdate(toolCallId, status, fraction));

    public void ReportCurrent(string status, double? fraction = null)
    {
        if (ToolProgressContext.CurrentToolCallId is { } id)
            Report(id, status, fraction);
    }

    public IDisposable Track(string toolCallId, CancellationTokenSource cancellation)
    {
        // Tracking the same id again replaces the earlier source. The earlier handle's Dispose
        // then removes nothing, because removal needs both the id and the source to match.
        _running[toolCallId] = cancellation;
        return new Tracked(this, toolCallId, cancellation);
    }

    public bool Cancel(string toolCallId)
    {
        if (!_running.TryGetValue(toolCallId, out var cancellation))
            return false;
        // A source that was disposed but is still tracked counts as not running.
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { return false; }
        return true;
    }

    private sealed class Tracked(AgentToolProgressBroker owner, string id, CancellationTokenSource cancellation) : IDisposable
    {
        public void Dispose() => owner._running.TryRemove(new KeyValuePair<string, CancellationTokenSource>(id, cancellation));
    }
}
