using System.Diagnostics;

namespace SydeTor.Coding.Comparison;

/// <summary>
/// Runs one side of a comparison: the prompt on the side's route, reporting the side as it changes
/// (answer so far, tool calls, tokens), and returns it as it ended.
/// </summary>
public delegate Task<SideBySidePaneSnapshot> SideBySidePaneRunner(
    SideBySidePaneSpec pane, string prompt, IProgress<SideBySidePaneSnapshot> progress, CancellationToken ct);

/// <summary>
/// A live comparison: both sides of <see cref="Request"/> run at once through the pane runner, each can be
/// stopped on its own, and <see cref="Changed"/> tells the view when either side moves.
/// </summary>
public sealed class SideBySideComparisonSession
{
    private readonly object _gate = new();
    private readonly Side _left;
    private readonly Side _right;
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;

    /// <summary>Starts both sides of <paramref name="request"/> on <paramref name="runner"/>.</summary>
    public SideBySideComparisonSession(SideBySideComparisonRequest request, SideBySidePaneRunner runner)
    {
        Request = request;
        _left = new Side(request.Left);
        _right = new Side(request.Right);
        Completion = Task.WhenAll(RunAsync(_left, runner), RunAsync(_right, runner));
    }

    /// <summary>What is compared.</summary>
    public SideBySideComparisonRequest Request { get; }

    /// <summary>Completes once both sides ended.</summary>
    public Task Completion { get; }

    /// <summary>Raised, possibly off the UI thread, whenever a side changes.</summary>
    public event Action? Changed;

    /// <summary>Whether either side is still starting or running.</summary>
    public bool IsRunning
    {
        get { lock (_gate) return _left.Active || _right.Active; }
    }

    /// <summary>Both sides as they stand now, running times included.</summary>
    public (SideBySidePaneSnapshot Left, SideBySidePaneSnapshot Right) Snapshot()
    {
        lock (_gate) return (_left.Current(), _right.Current());
    }

    public void CancelLeft() => _left.Stop.Cancel();

    public void CancelRight() => _right.Stop.Cancel();

    public void CancelAll()
    {
        CancelLeft();
        CancelRight();
    }

    /// <summary>The comparison as it stands, as a Markdown report.</summary>
    public string ToMarkdownReport() => ToRecord("").ToMarkdownReport();

    /// <summary>The comparison as it stands, as the record saved under <paramref name="id"/> in the conversation.</summary>
    public SideBySideComparisonRecord ToRecord(string id)
    {
        var (left, right) = Snapshot();
        return new SideBySideComparisonRecord
        {
            Id = id,
            StartedUtc = _startedUtc,
            ModeLabel = Request.Mode == SideBySideComparisonMode.ContextEngineAbTest ? "Context Engine test" : "Model comparison",
            Prompt = Request.Prompt,
            Left = left,
            Right = right,
        };
    }

    private async Task RunAsync(Side side, SideBySidePaneRunner runner)
    {
        await Task.Yield();
        var progress = new Progress(this, side);
        SideBySidePaneSnapshot ended;
        try
        {
            Set(side, side.Pane with { Status = SideBySidePaneStatus.Running });
            ended = await runner(side.Spec, Request.Prompt, progress, side.Stop.Token).ConfigureAwait(false);
            if (ended.Status is SideBySidePaneStatus.NotStarted or SideBySidePaneStatus.Starting or SideBySidePaneStatus.Running)
                ended = ended with { Status = SideBySidePaneStatus.Done };
        }
        catch (OperationCanceledException) when (side.Stop.IsCancellationRequested)
        {
            ended = side.Pane with { Status = SideBySidePaneStatus.Stopped, Notice = "Stopped." };
        }
        catch (Exception error)
        {
            ended = side.Pane with { Status = SideBySidePaneStatus.Error, ErrorMessage = error.Message };
        }
        lock (_gate) side.Clock.Stop();
        Set(side, ended with { Label = side.Spec.Label, Elapsed = side.Clock.Elapsed });
    }

    private void Set(Side side, SideBySidePaneSnapshot pane)
    {
        lock (_gate)
        {
            // A report that arrives after the side ended does not reopen it.
            if (!side.Active) return;
            side.Pane = pane;
        }
        Changed?.Invoke();
    }

    private sealed class Side(SideBySidePaneSpec spec)
    {
        public SideBySidePaneSpec Spec { get; } = spec;

        public CancellationTokenSource Stop { get; } = new();

        public Stopwatch Clock { get; } = Stopwatch.StartNew();

        public SideBySidePaneSnapshot Pane { get; set; } = new()
        {
            Label = spec.Label,
            LaneName = spec.LaneName,
            ModelDisplay = spec.Model,
            Status = SideBySidePaneStatus.Starting,
            ContextEngineEnabled = spec.ContextEngineEnabled,
        };

        public bool Active => Pane.Status is SideBySidePaneStatus.Starting or SideBySidePaneStatus.Running;

        public SideBySidePaneSnapshot Current() => Active ? Pane with { Elapsed = Clock.Elapsed } : Pane;
    }

    private sealed class Progress(SideBySideComparisonSession session, Side side) : IProgress<SideBySidePaneSnapshot>
    {
        public void Report(SideBySidePaneSnapshot value) =>
            session.Set(side, value with { Label = side.Spec.Label, Status = SideBySidePaneStatus.Running });
    }
}
