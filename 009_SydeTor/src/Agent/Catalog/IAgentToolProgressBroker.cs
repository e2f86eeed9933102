namespace SydeTor.Agent.Catalog;

/// <summary>Carries progress from running tool calls to the screens that show them, and their stop requests back.</summary>
public interface IAgentToolProgressBroker
{
    /// <summary>Raised for every progress report.</summary>
    event Action<ToolProgressUpdate>? Updated;

    /// <summary>Reports progress of the call <paramref name="toolCallId"/>.</summary>
    void Report(string toolCallId, string status, double? fraction = null);

    /// <summary>Reports progress of the call the current flow runs (<see cref="ToolProgressContext"/>); outside a call it does nothing.</summary>
    void ReportCurrent(string status, double? fraction = null);

    /// <summary>Lets <see cref="Cancel"/> stop the call <paramref name="toolCallId"/> until the result is disposed.</summary>
    IDisposable Track(string toolCallId, CancellationTokenSource cancellation);

    /// <summary>Stops a tracked call; false when it is not running.</summary>
    bool Cancel(string toolCallId);
}
