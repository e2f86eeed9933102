using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace SydeTor.Coding.TaskControl;

/// <summary>
/// The debugger state an editor companion reports for one task checkout (for example the stopped frame,
/// stack and variables, as JSON), kept so the task's agent can inspect it. Every read first checks that
/// the owner still serves the task and that its permissions allow inspecting the debugger.
/// </summary>
public sealed class TaskDebuggerSession
{
    private const int MaximumStateCharacters = 256 * 1024;
    private readonly object _gate = new();
    private readonly Func<CancellationToken, Task> _validate;
    private readonly Func<CancellationToken, Task<bool>> _authorize;
    private readonly ILogger? _logger;
    private JsonObject? _state;
    private DateTimeOffset? _reportedUtc;
    private bool _closed;

    public TaskDebuggerSession(
        TaskControlBinding binding,
        Func<CancellationToken, Task> validate,
        Func<CancellationToken, Task<bool>> authorize,
        ILogger? logger)
    {
        Binding = binding;
        _validate = validate;
        _authorize = authorize;
        _logger = logger;
    }

    public TaskControlBinding Binding { get; }

    /// <summary>Replaces the reported debugger state; a closed session refuses it.</summary>
    public async Task ReportAsync(JsonObject state, CancellationToken ct)
    {
        if (state.ToJsonString().Length > MaximumStateCharacters)
            throw new ArgumentException("The debugger state is too large.", nameof(state));
        await _validate(ct).ConfigureAwait(false);
        lock (_gate)
        {
            if (_closed) throw new TaskControlConflictException("The debugger session closed.");
            _state = state;
            _reportedUtc = DateTimeOffset.UtcNow;
        }
        _logger?.LogDebug("Debugger state reported for task {Task}.", Binding.TaskId);
    }

    /// <summary>The last reported state and when it came, or null before any report.</summary>
    public async Task<(JsonObject State, DateTimeOffset ReportedUtc)?> InspectAsync(CancellationToken ct)
    {
        await _validate(ct).ConfigureAwait(false);
        if (!await _authorize(ct).ConfigureAwait(false))
            throw new InvalidOperationException("This task's permissions do not allow inspecting the debugger.");
        lock (_gate)
        {
            if (_closed) throw new TaskControlConflictException("The debugger session closed.");
            return _state is null ? null : ((JsonObject)_state.DeepClone(), _reportedUtc!.Value);
        }
    }

    /// <summary>Drops the state and refuses further use.</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _state = null;
        }
    }
}
