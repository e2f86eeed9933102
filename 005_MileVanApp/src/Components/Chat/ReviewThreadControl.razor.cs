using Microsoft.AspNetCore.Components;
using MileVan.App.Services;

namespace MileVan.App.Components.Chat;

/// <summary>
/// The review threads of one reviewed file: each thread with its replies, a reply box and a resolve
/// button while it is open, and a box to open a new thread. Nothing can be written while the host is
/// busy, the threads could not be read or the review was cancelled.
/// </summary>
public partial class ReviewThreadControl : ComponentBase, IDisposable
{
    [Parameter] public ReviewThreadRecord? Record { get; set; }
    [Parameter] public ReviewThreadSummary Summary { get; set; } = new(0, 0);
    [Parameter] public bool Unavailable { get; set; }
    [Parameter] public bool Truncated { get; set; }
    [Parameter] public bool Cancelled { get; set; }
    [Parameter] public bool BusyAction { get; set; }

    /// <summary>Who the comments written here come from.</summary>
    [Parameter] public ReviewThreadSource Source { get; set; }

    [Parameter] public Func<ReviewThreadCreate, CancellationToken, Task>? OnCreate { get; set; }
    [Parameter] public Func<ReviewThreadResolve, CancellationToken, Task>? OnResolve { get; set; }

    /// <summary>Claims the right to reply; false while another reply to the same review is in flight.</summary>
    [Parameter] public Func<bool>? OnBeginReply { get; set; }

    /// <summary>Gives the claim of <see cref="OnBeginReply"/> back.</summary>
    [Parameter] public Action? OnFinishReply { get; set; }

    [Parameter] public Func<ReviewThreadReply, CancellationToken, Task>? OnReply { get; set; }

    private readonly CancellationTokenSource _lifetime = new();
    private readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    private string _draft = "";
    private bool _working;
    private string? _error;

    private bool Locked => BusyAction || Unavailable || Cancelled;

    private Task CreateAsync() => RunAsync(async ct =>
    {
        if (OnCreate is not null) await OnCreate(new ReviewThreadCreate(Source, _draft.Trim()), ct);
        _draft = "";
    });

    private Task ResolveAsync(string threadId) => RunAsync(async ct =>
    {
        if (OnResolve is not null) await OnResolve(new ReviewThreadResolve(threadId, Source), ct);
    });

    private async Task ReplyAsync(string threadId)
    {
        if (OnBeginReply?.Invoke() == false)
        {
            _error = "Another reply to this review is being saved.";
            return;
        }
        try
        {
            await RunAsync(async ct =>
            {
                if (OnReply is not null) await OnReply(new ReviewThreadReply(threadId, Source, _replies[threadId].Trim()), ct);
                _replies.Remove(threadId);
            });
        }
        finally
        {
            OnFinishReply?.Invoke();
        }
    }

    /// <summary>Runs one write at a time; a failure is shown instead of thrown.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> write)
    {
        if (_working || Locked) return;
        _working = true;
        _error = null;
        try { await write(_lifetime.Token); }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _error = error.Message;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        finally { _working = false; }
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
